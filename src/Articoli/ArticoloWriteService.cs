/*
 * Creates, updates and deletes articles through an injected repository, validating each form and
 * checking that its type and category exist. When the form carries its loaded originals, Update
 * merges only the changed fields into the freshly loaded record. Otherwise it compares a snapshot
 * hash, and a missing hash counts as a conflict. A write that affects zero rows is also reported
 * as a conflict.
 */
using Syrilio.Common;
namespace Syrilio.Articoli;
public sealed class ArticoloWriteService{private readonly IArticoloWriteRepository _repo;public ArticoloWriteService(IArticoloWriteRepository repo)=>_repo=repo;
/// <summary>INSERT: assegna un nuovo ID e scrive le note wrappate e il testo denormalizzato.</summary>
public int Create(ArticoloForm f){Validate(f);return _repo.CreateWithNewId(f,NoteHtml.Wrap(f.NoteBodyHtml),NoteHtml.ToPlainText(f.NoteBodyHtml));}
/// <summary>
/// Maps form property names to display labels and decides which fields take part in the Untouched
/// check and the merge in Update.
/// </summary>
public static readonly System.Collections.Generic.IReadOnlyDictionary<string,string> MergedFields=new System.Collections.Generic.Dictionary<string,string>{["CodArticolo"]="Codice",["Descr"]="Descrizione",["Stato"]="Stato",["ExtCode"]="Codice esterno",["InternalExternal"]="Aziendale / Concorrenza",["IdMarche"]="Marca",["IdTipoArticolo"]="Tipo",["IdCategoriaMerce"]="Categoria",["IdFamiglie"]="Famiglia",["IdProduttore"]="Produttore",["ArtAcquisto"]="Articolo di acquisto",["ArtVendita"]="Articolo di vendita",["CodUmGestione"]="U.M. gestione",["CodUmAcquisto"]="U.M. acquisto",["CodUmVendita"]="U.M. vendita",["PesoGestione"]="Peso gestione",["PesoAcquisto"]="Peso acquisto",["PesoVendita"]="Peso vendita",["LunghezzaGest"]="Lunghezza",["AltezzaGest"]="Altezza",["LarghezzaGest"]="Larghezza",["PzzoAcquisto"]="Prezzo di acquisto",["PzzoVendita"]="Prezzo di vendita",["NoteBodyHtml"]="Note"};
/// <summary>UPDATE: carica il record corrente; con gli originali esegue il merge dei campi, altrimenti
/// confronta l'hash dello snapshot (conflitto se diverso).</summary>
public void Update(int id,ArticoloForm f){Validate(f);var cur=f.Loaded is null?_repo.LoadEditable(id):_repo.LoadForMerge(id);if(cur is null)throw ApiException.NotFound("Articolo "+id+" inesistente");if(f.Loaded is not null){if(FieldMerge.Untouched(f,f.Loaded,MergedFields))return;f=FieldMerge.Merge(f,f.Loaded,ArticoloWriteRepository.FormOf(cur),MergedFields);Validate(f);}else if(f.SnapshotHash is null||!f.SnapshotHash.Equals(ArticoloSnapshot.Hash(cur)))throw ApiException.Conflict("Record modificato da un altro utente");
// Reached after a merge or a matching hash; an untouched merge has already returned without
// writing. The loaded record goes to the repository too, and zero affected rows means the record
// changed in between.
if(_repo.Update(id,f,NoteHtml.Wrap(f.NoteBodyHtml),NoteHtml.ToPlainText(f.NoteBodyHtml),cur)==0)throw ApiException.Conflict("Record modificato da un altro utente");}
public string? DeleteBlockReason(int id)=>_repo.DeleteBlockReason(id);

/// <summary>Cancellazione in cascata dell'articolo.</summary>
public void Delete(int id)
{
    // Zero deleted rows is reported as not found rather than as a silent success.
    if(_repo.DeleteCascade(id)==0)throw ApiException.NotFound("Articolo "+id+" inesistente");
}
/// <summary>
/// Also runs again in Update after merging, since the merged form can differ from the submitted
/// one; both ids are read with .Value, which throws if either is null.
/// </summary>
internal void Validate(ArticoloForm f){ArticoloRules.Validate(f);if(!_repo.TipoExists(f.IdTipoArticolo!.Value))throw ApiException.Validation("idTipoArticolo","Tipo articolo inesistente");if(!_repo.CategoriaExists(f.IdCategoriaMerce!.Value))throw ApiException.Validation("idCategoriaMerce","Categoria merceologica inesistente");}}
