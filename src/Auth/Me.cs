/*
 * Carries the authenticated user's identity fields alongside a precomputed permission value or
 * boolean flag for each application area. Of builds an instance by copying Id, CodUtente,
 * DescrUtente, Attivo, CanLogin, IdDipendente and TipoUtente from a Utente and taking every other
 * argument in the constructor's order. PostaInArrivo and PersonaleCanChangeTipo are not parameters
 * of Of, so records built through it leave both at their false defaults.
 */
using System.Text.Json.Serialization;
using Syrilio.Privilegi;
using Syrilio.User;

namespace Syrilio.Auth;

/// <summary>
/// Forma "snella" dell'utente autenticato, esposta dall'endpoint <c>/auth/me</c>
/// e usata dal frontend per popolare store globali (menu, cache, etc.)
/// senza dover risolvere ogni volta da un RefId.
/// </summary>
public record Me(
    int Id,
    string CodUtente,
    string DescrUtente,
    bool Attivo,
    bool CanLogin,
    int? IdDipendente,

    // Helper flag pre-calcolati
    Privilegi.Privilegi Clifor,
    Privilegi.Privilegi Personale,
    Privilegi.Privilegi Privati,
    Privilegi.Privilegi Funzioni,
    Privilegi.Privilegi Eventi,
    Privilegi.Privilegi Articoli,
    Privilegi.Privilegi Organigrammi,
    Privilegi.Privilegi Cruscotti,
    bool CruscottiCanManage,
    bool CruscottiCanEdit,
    Privilegi.Privilegi Progetti,
    Privilegi.Privilegi AltreAnagrafiche,
    bool ProgettiIsAdmin,
    bool ProgettiCanMove,
    Privilegi.Privilegi RegProgetti,
    Privilegi.Privilegi Rubrica,
    Privilegi.Privilegi Comunicazioni,
    Privilegi.Privilegi Links,
    bool CliforCanChangeTipo,
    Privilegi.Privilegi ModelliEventi,
    Privilegi.Privilegi Checklist,
    bool IsAdministrator,
    bool ChecklistCanPrint,
    int TipoUtente,
    bool PostaInArrivo = false,
    bool PersonaleCanChangeTipo = false
)
{
    /// <summary>
    /// Arguments are forwarded by position, and many share the types Privilegi or bool, so
    /// reordering the record's parameters without mirroring it here would silently swap permissions
    /// rather than fail to compile. TipoUtente is taken from u and placed after checklistCanPrint.
    /// A caller that needs PostaInArrivo or PersonaleCanChangeTipo set must apply a with expression
    /// to the result or call the constructor directly.
    /// </summary>
    public static Me Of(
        Utente u,
        Privilegi.Privilegi clifor,
        Privilegi.Privilegi personale,
        Privilegi.Privilegi privati,
        Privilegi.Privilegi funzioni,
        Privilegi.Privilegi eventi,
        Privilegi.Privilegi articoli,
        Privilegi.Privilegi organigrammi,
        Privilegi.Privilegi cruscotti,
        bool cruscottiCanManage,
        bool cruscottiCanEdit,
        Privilegi.Privilegi progetti,
        Privilegi.Privilegi altreAnagrafiche,
        bool progettiIsAdmin,
        bool progettiCanMove,
        Privilegi.Privilegi regProgetti,
        Privilegi.Privilegi rubrica,
        Privilegi.Privilegi comunicazioni,
        Privilegi.Privilegi links,
        bool cliforCanChangeTipo,
        Privilegi.Privilegi modelliEventi,
        Privilegi.Privilegi checklist,
        bool isAdministrator,
        bool checklistCanPrint
    ) => new(
            u.Id, u.CodUtente, u.DescrUtente, u.Attivo, u.CanLogin, u.IdDipendente,
            clifor, personale, privati, funzioni, eventi, articoli, organigrammi, cruscotti, cruscottiCanManage, cruscottiCanEdit, progetti, altreAnagrafiche, progettiIsAdmin, progettiCanMove, regProgetti, rubrica, comunicazioni, links, cliforCanChangeTipo, modelliEventi, checklist, isAdministrator, checklistCanPrint, u.TipoUtente
        );
}
