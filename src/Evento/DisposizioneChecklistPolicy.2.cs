using System.Collections.Generic;
using System.Linq;

namespace Syrilio.Evento
{
    /// <summary>Regole di disposizione della check list dell'evento: chi può compilarla dal
    /// calendario e quando un salvataggio ne cambia la struttura.</summary>
    public static class DisposizioneChecklistPolicy
    {
        /// <summary>Messaggio per chi, dal calendario, tenta di cambiare la struttura della
        /// check list.</summary>
        public const string FillOnlyMessage = "Dal calendario la check list si può solo compilare: "
            + "aggiungere o eliminare domande si fa dalla scheda dell'evento.";

        /// <summary>Vero se almeno uno dei permessi o dei ruoli consente di compilare la check
        /// list dal calendario.</summary>
        public static bool CanFillFromCalendar(bool eventiPers1, bool isResponsabile,
            bool isExecutor, bool eventiPers2, bool calendarPers2)
            => eventiPers1 || isResponsabile || isExecutor || eventiPers2 || calendarPers2;

        /// <summary>Vero se ci sono domande da eliminare o domande nuove (id &lt;= 0).</summary>
        public static bool ChangesStructure(IEnumerable<ChecklistQuestion> questions,
            IReadOnlyCollection<int> deletes)
            => deletes.Count > 0 || questions.Any(q => q.Id <= 0);
    }
}
