namespace Syrilio.Evento;

using System;
using System.Collections.Generic;

/// <summary>Valore di un riferimento obbligatorio: FieldId + tipo valore + valore.</summary>
public sealed record WizardRefValue(int FieldId, int TypeCode, string Value);

/// <summary>Riferimento obbligatorio con tutti i valori scelti.</summary>
public sealed record WizardMandatoryRef(int TypeId, int DestinationId, int? ContactId,
                                        int? SourceModelloRefId, IReadOnlyList<WizardRefValue> Values);

/// <summary>Input della creazione evento dal wizard pubblico (StartFromQmobile).</summary>
public sealed record WizardEventoInput(
    string Info, DateTime? StartDate, string Titolo, int? IdAmbito, int? IdTipologia,
    IReadOnlyList<WizardCdataValue> CdataValues,
    int? IdUtenteResp = null, int? IdExecFirstDisp = null, bool ExecFirstDispIsFunction = false,
    IReadOnlyList<WizardMandatoryRef> MandatoryRefs = null,
    Syrilio.Evento.Creation.FirstDispOverride FirstDisp = null);

/// <summary>Esito della creazione: numero/id evento e token di upload dei file (se ammessi).</summary>
public sealed record WizardEventoResult(int IdEvento, string NroEvento, string PublicInfoGuid,
                                        string UploadToken = null);
