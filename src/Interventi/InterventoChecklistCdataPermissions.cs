/*
 * Answers which field ids are editable for a cespite by passing the current user's id and Dati.P
 * privilege to the repository on each call.
 */
using Syrilio.Cdata;
using Syrilio.Auth;

namespace Syrilio.Interventi;

/// <summary>
/// L'insieme dei campi personalizzati modificabili dalla check list per un cespite: quelli per cui
/// l'utente corrente ha il permesso Dati.P sulle altre anagrafiche.
/// </summary>
public sealed class InterventoChecklistCdataPermissions(CdataRepository cdata, CurrentUser current)
	: IInterventoChecklistCdataPermissions
{
	public IReadOnlySet<int> EditableFieldIds(int cespiteId) =>
		cdata.EditableFieldIdsForAltraAnagrafica(cespiteId, current.RequireUser().Id,
			current.AltreAnagrafichePrivs().DatiP);
}
