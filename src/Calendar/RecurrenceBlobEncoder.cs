/*
 * Turns a simple RRULE string into the fixed 40-byte recurrence block and refuses any rule the
 * block cannot carry faithfully. Encode first has RecurrenceSpec.Parse read the rule into field
 * values and a canonical RRULE. It then copies a 40-byte base, either the event's own block or the
 * default block for the frequency, and overwrites only the fields it knows. The finished block is
 * read back through RecurrenceBlob.ToRRule and must equal the canonical form exactly; otherwise
 * ApiRecurrenceNotSupported is thrown and no block is returned. Parse, Canonicalise and DayTokens
 * rely on RecurrenceBlob's day lists and helpers, so the two sides must stay in step.
 */
using System.Globalization;

namespace Syrilio.Calendar;

/// <summary>
/// Traduzione del campo ricorrenza nel dialetto Alyante (un RRULE semplice) nel blocco binario
/// di quaranta byte che la DLL legge.
/// <para>
/// È l'inverso di <see cref="RecurrenceBlob.ToRRule"/>: l'RRULE riletto dal blocco scritto qui
/// deve coincidere con quello chiesto (giornaliera, settimanale, mensile, mensile su «4TH FR»,
/// annuale, con conclusione a una data o dopo N ricorrenze). Le configurazioni che non si
/// rileggono uguali si rifiutano, quindi non si crea mai una ricorrenza diversa da quella chiesta.
/// </para>
/// <para>
/// Il parser segue la grammatica che la DLL rilegge, esteso a COUNT e UNTIL.
/// </para>
/// </summary>
public static class RecurrenceBlobEncoder
{
    /// <summary>
    /// Size of every block; Encode reuses an original only if it has at least this many bytes, and
    /// copies just the first 40.
    /// </summary>
    private const int Length = 40;

    /// <summary>Data del 30 dicembre 1899, base dei giorni Delphi del byte 9.</summary>
    private static readonly DateTime DelphiEpoch = new(1899, 12, 30);

    /// <summary>
    /// I quattro blocchi predefiniti del dialetto, uno per frequenza. Servono come base quando
    /// il blocco dell'evento non c'è o è troppo corto.
    /// </summary>
    private static readonly Dictionary<byte, string> Golden = new()
    {
        [0] = "FFFFFFFF0100000001000000000000F0BF040100000000000000000000000001000000018FB40000",
        [1] = "FFFFFFFF0100000000000000000000F0BF0801000000010000000000000000010000000190B40000",
        [2] = "FFFFFFFF1700000000000000000000F0BF1001000000020000000000000000010000000190B40000",
        [3] = "FFFFFFFF1700000000000000000000F0BF1007000000030000000000000000010000000191B40000",
    };

    /// <summary>Produce il blocco di quaranta byte; <see cref="ApiRecurrenceNotSupported"/> se la regola non sta nel dialetto.</summary>
    /// <param name="original">Il blocco dell'evento: è da lì che si prendono i byte che nessun campo scritto da qui tocca. Se non c'è o è troppo corto, si parte dal blocco predefinito della frequenza.</param>
    public static byte[] Encode(string rrule, byte[]? original)
    {
        // Parsing runs first, so a rejected rule never touches the block, and Freq (0 to 3) always
        // selects an existing entry in Golden.
        var spec = RecurrenceSpec.Parse(rrule);

        var block = new byte[Length];
        // Il blocco che Alyante stessa scrive (evento creato da un utente: tempi 15:00-17:00,
        // ISPRIVATO=1, byte 0 = 0 e non 32…): i byte che non si sa leggere vanno serbati così.
        var template = original is not null && original.Length >= Length ? original : FromHex(Golden[spec.Freq]);
        // Copying the whole base before writing keeps every byte the steps below do not overwrite,
        // such as bytes 23 to 39, exactly as in the source.
        Array.Copy(template, block, Length);

        // Layout written here: bytes 0-3 hold the end mode (-1 for none, 0 for an end date, N for
        // a count), 4-7 the day number, 8 the day type, and 9-16 the end date as a double of days
        // since DelphiEpoch (-1 when unused).
        BitConverter.GetBytes(spec.EndMode).CopyTo(block, 0);
        BitConverter.GetBytes(spec.DayNumber).CopyTo(block, 4);
        block[8] = DayTypeByte(spec, template);
        BitConverter.GetBytes(spec.EndDate).CopyTo(block, 9);

        // Only weekly rules carry a day mask; other frequencies keep byte 17 from the base.
        if (spec.DayMask is { } mask)
            block[17] = mask;

        // Bytes 18-21 hold the interval, or the month 1-12 for yearly rules; byte 22 holds the
        // frequency.
        BitConverter.GetBytes(spec.Periodicity).CopyTo(block, 18);
        block[22] = spec.Freq;

        // The read-back is compared with the canonical form, not with the input, so differences in
        // spelling such as day order, letter case or an omitted INTERVAL=1 are accepted; only a
        // change of meaning is rejected.
        var canonical = RecurrenceBlob.ToRRule(block);
        if (!string.Equals(canonical, spec.Canonical, StringComparison.Ordinal))
            throw new ApiRecurrenceNotSupported($"Ricorrenza non supportata: attesa «{spec.Canonical}», rilettura «{canonical ?? "nessuna"}».");
        return block;
    }

    /// <summary>Il tipo di giorno del byte 8: quello scritto, o quello del blocco se si resta sulla stessa frequenza del minimale.</summary>
    private static byte DayTypeByte(RecurrenceSpec spec, byte[] template)
    {
        // Daily, monthly and yearly rules always set DayType in Parse, so only weekly rules reach
        // the fallback below.
        if (spec.DayType is { } type) return type;
        // La stessa frequenza del minimale predefinito porta con sé il suo tipo; altrimenti si
        // ricomincia dal tipo predefinito di quella frequenza — conservarlo tra frequenze lo
        // renderebbe inspiegabile (un 4TH FR giornaliero, per esempio).
        return template[22] == spec.Freq ? template[8] : FromHex(Golden[spec.Freq])[8];
    }

    private static byte[] FromHex(string s)
    {
        // Each byte takes two hex characters; an odd trailing character is ignored.
        var bytes = new byte[s.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>La regola letta — allineata a quella del <see cref="RecurrenceBlob"/>, da cui si ricava la forma canonica.</summary>
    private sealed record RecurrenceSpec(byte Freq, int DayNumber, byte? DayType, byte? DayMask, int Periodicity, int EndMode, double EndDate, string Canonical)
    {
        /// <summary>
        /// Every rule outside the dialect ends in ApiRecurrenceNotSupported; the returned spec
        /// already holds its canonical form.
        /// </summary>
        public static RecurrenceSpec Parse(string rrule)
        {
            if (string.IsNullOrWhiteSpace(rrule))
                throw new ApiRecurrenceNotSupported("Ricorrenza vuota.");

            // Splits on ';' and then on the first '=' only; pieces without '=' are dropped, keys
            // are trimmed and upper-cased, and values are only trimmed.
            var parts = rrule.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0].Trim().ToUpperInvariant(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count() == 1 ? g.First()[1].Trim()
                    : throw new ApiRecurrenceNotSupported("Parte ripetuta nella ricorrenza: «" + g.Key + "»."), StringComparer.Ordinal);

            var freq = parts.GetValueOrDefault("FREQ")?.ToUpperInvariant() switch
            {
                "DAILY" => (byte)0,
                "WEEKLY" => (byte)1,
                "MONTHLY" => (byte)2,
                "YEARLY" => (byte)3,
                _ => throw new ApiRecurrenceNotSupported("Frequenza non supportata: sono ammesse giornaliera, settimanale, mensile e annuale.")
            };

            // A missing or non-numeric INTERVAL falls back to 1 through Int; zero or a negative
            // value is rejected.
            var interval = Int(parts, "INTERVAL", 1);
            if (interval < 1) throw new ApiRecurrenceNotSupported("Intervallo non valido.");

            // Weekly rules keep these defaults: day number 1 and periodicity equal to the
            // interval.
            var day = 1; var periodicity = interval;
            byte? dayType = null, dayMask = null;

            var byDay = parts.GetValueOrDefault("BYDAY");
            switch (freq)
            {
                case 0: // giornaliera
                    // The interval stays in periodicity; DailyDayType only chooses between the
                    // plain form and the workday form.
                    dayType = DailyDayType(byDay, parts, interval);
                    break;

                case 1: // settimanale
                    if (string.IsNullOrWhiteSpace(byDay))
                        throw new ApiRecurrenceNotSupported("Una ricorrenza settimanale richiede almeno un giorno.");
                    // Ordinals such as 2MO are refused because the weekly mask has one bit per day
                    // and no room for a position.
                    var tokens = DayTokens(byDay);
                    if (tokens.Any(t => t.Ordinal != 0))
                        throw new ApiRecurrenceNotSupported("Il giorno non può avere un ordinale in una ricorrenza settimanale.");
                    // Each day sets bit 1 << its index in RecurrenceBlob.Days; a day listed twice
                    // sets the same bit, so duplicates collapse.
                    dayMask = (byte)tokens.Aggregate(0, (m, t) => m | (1 << t.Day));
                    break;

                default: // mensile o annuale
                    if (freq == 3)
                    {
                        // L'annuale si ripete ogni anno: la periodicità porta il mese.
                        if (interval != 1)
                            throw new ApiRecurrenceNotSupported("Una ricorrenza annuale si ripete ogni anno: «ogni N anni» non è previsto.");
                        // For yearly rules periodicity is replaced by BYMONTH; a missing or
                        // non-numeric value becomes 0 and is rejected.
                        periodicity = Int(parts, "BYMONTH", 0);
                        if (periodicity is < 1 or > 12) throw new ApiRecurrenceNotSupported("Mese non valido.");
                    }
                    var (type, number) = MonthDay(byDay, parts);
                    dayType = type;
                    day = number;
                    break;
            }

            var end = -1; var until = -1d;
            // COUNT is checked before UNTIL, so when both are present UNTIL is not read.
            if (parts.TryGetValue("COUNT", out var count))
            {
                if (!int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out end) || end < 1)
                    throw new ApiRecurrenceNotSupported("Numero di ricorrenze non valido.");
            }
            else if (parts.TryGetValue("UNTIL", out var until_))
            {
                // Only the first eight characters are parsed as yyyyMMdd, so a time suffix is
                // dropped; a shorter value fails the exact parse.
                if (!DateTime.TryParseExact(until_[..Math.Min(8, until_.Length)], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    throw new ApiRecurrenceNotSupported("Data di fine non valida.");
                end = 0;
                // The date is stored as days from DelphiEpoch; a date one day after the epoch
                // gives 1.0, and since the parsed date has no time, the value is always whole.
                until = (date - DelphiEpoch).TotalDays;
            }

            var spec = new RecurrenceSpec(freq, day, dayType, dayMask, periodicity, end, until, "");
            // Canonical is computed from the finished spec, so it is filled in a second step with
            // a with-expression.
            return spec with { Canonical = Canonicalise(spec) };
        }

        /// <summary>
        /// Il tipo di giorno della frequenza giornaliera: 1 per «ogni N giorni», 2 per «ogni
        /// giorno lavorativo», l'unica con i giorni indicati e senza intervallo.
        /// </summary>
        private static byte DailyDayType(string? byDay, IReadOnlyDictionary<string, string> parts, int interval)
        {
            // No BYDAY means every N days (type 1); an empty BYDAY value is not null, so it goes
            // on to DayTokens, which rejects it.
            if (byDay is null)
                return 1;

            var tokens = DayTokens(byDay);
            // The workday form needs exactly the set in RecurrenceBlob.WeekDays, with no ordinals;
            // repeated days fold into the set.
            var workdays = tokens.All(t => t.Ordinal == 0)
                && tokens.Select(t => RecurrenceBlob.Days[t.Day]).ToHashSet().SetEquals(RecurrenceBlob.WeekDays);

            if (!workdays || parts.ContainsKey("BYSETPOS"))
                throw new ApiRecurrenceNotSupported("Una ricorrenza giornaliera ammette solo «ogni giorno lavorativo» (lun-ven).");
            if (interval != 1)
                throw new ApiRecurrenceNotSupported("«Ogni giorno lavorativo» non ha un intervallo.");

            return 2;
        }

        private static (byte Type, int Day) MonthDay(string? byDay, IReadOnlyDictionary<string, string> parts)
        {
            var setPos = parts.ContainsKey("BYSETPOS");

            if (string.IsNullOrWhiteSpace(byDay))
            {
                if (setPos) throw new ApiRecurrenceNotSupported("Posizione senza giorni della settimana.");
                // Without BYDAY the day comes from BYMONTHDAY. A value of -1 maps to type 1 with
                // day number 5, and 1-31 maps to type 0 with that day; anything else, including a
                // missing value, is rejected.
                var monthDay = Int(parts, "BYMONTHDAY", 0);
                if (monthDay == -1) return (1, 5);
                if (monthDay is < 1 or > 31) throw new ApiRecurrenceNotSupported("Giorno del mese non valido.");
                return (0, monthDay);
            }

            var tokens = DayTokens(byDay);
            if (setPos)
            {
                if (tokens.Any(t => t.Ordinal != 0))
                    throw new ApiRecurrenceNotSupported("Posizione e ordinale del giorno insieme non sono ammessi.");
                var days = tokens.Select(t => RecurrenceBlob.Days[t.Day]).ToHashSet();
                // With BYSETPOS the days must form exactly the weekday set (type 2) or the weekend
                // set (type 3); a missing BYSETPOS becomes 0, which Slot rejects.
                var type = days.SetEquals(RecurrenceBlob.WeekDays) ? (byte)2
                         : days.SetEquals(RecurrenceBlob.WeekEndDays) ? (byte)3
                         : throw new ApiRecurrenceNotSupported("Con una posizione sono ammessi solo i giorni feriali (lun-ven) o il fine settimana (sab-dom).");
                return (type, Slot(Int(parts, "BYSETPOS", 0)));
            }

            if (tokens.Count != 1)
                throw new ApiRecurrenceNotSupported("Si può indicare un solo giorno della settimana nel mese.");
            var mono = tokens[0];
            if (mono.Ordinal == 0) throw new ApiRecurrenceNotSupported("Manca l'ordinale del giorno (es. 4TH).");
            // A single day with an ordinal gives type 4 plus the day index, with the slot as day
            // number; for example +2MO gives slot 2, and -1 on any day gives slot 5.
            return ((byte)(4 + mono.Day), Slot(mono.Ordinal));
        }

        /// <summary>
        /// Positions 1-4 stay as they are and -1 becomes 5; 0, 5 and any other value are rejected.
        /// </summary>
        private static int Slot(int position) => position switch { >= 1 and <= 4 => position, -1 => 5,
            _ => throw new ApiRecurrenceNotSupported("Ordinale del giorno non valido.") };

        /// <summary>
        /// La stessa regola nel modulo in cui la legge <see cref="RecurrenceBlob.ToRRule"/>:
        /// il blocco scritto è accettato solo se la rilettura coincide con questa forma.
        /// </summary>
        private static string Canonicalise(RecurrenceSpec s)
        {
            var parts = new List<string>();

            switch (s.Freq)
            {
                case 0: // giornaliera
                    parts.Add("FREQ=DAILY");
                    // Daily rules print either the workday BYDAY list or an INTERVAL above 1,
                    // matching the two day types set by DailyDayType.
                    if (s.DayType == 2)
                        parts.Add("BYDAY=" + string.Join(",", RecurrenceBlob.WeekDays));
                    else if (s.Periodicity > 1)
                        parts.Add(string.Create(CultureInfo.InvariantCulture, $"INTERVAL={s.Periodicity}"));
                    break;

                case 1: // settimanale
                    parts.Add("FREQ=WEEKLY");
                    if (s.Periodicity > 1) parts.Add(string.Create(CultureInfo.InvariantCulture, $"INTERVAL={s.Periodicity}"));
                    // The day list is rebuilt from the mask through RecurrenceBlob.MaskToDays,
                    // which fixes its order whatever the input order was.
                    parts.Add("BYDAY=" + string.Join(",", RecurrenceBlob.MaskToDays(s.DayMask!.Value)));
                    break;

                default: // mensile o annuale
                    if (s.Freq == 2)
                    {
                        parts.Add("FREQ=MONTHLY");
                        if (s.Periodicity > 1) parts.Add(string.Create(CultureInfo.InvariantCulture, $"INTERVAL={s.Periodicity}"));
                    }
                    else
                    {
                        parts.Add("FREQ=YEARLY");
                        // Yearly rules always print BYMONTH from periodicity and never an
                        // INTERVAL.
                        parts.Add(string.Create(CultureInfo.InvariantCulture, $"BYMONTH={s.Periodicity}"));
                    }
                    // MonthDay always sets DayType for these frequencies, so the null-forgiving
                    // access holds.
                    parts.Add(RecurrenceBlob.DayPattern(s.DayType!.Value, s.DayNumber));
                    break;
            }

            // A positive end mode prints COUNT; end mode 0 prints UNTIL only when the end date
            // lies after the epoch.
            if (s.EndMode > 0) parts.Add(string.Create(CultureInfo.InvariantCulture, $"COUNT={s.EndMode}"));
            else if (s.EndMode == 0 && s.EndDate > 0) parts.Add(RecurrenceBlob.UntilPart(s.EndDate));
            // EndMode < 0: conclusione senza data — il dialetto non la scrive, come per qualsiasi evento.

            return string.Join(";", parts);
        }

        /// <summary>
        /// Returns the fallback both when the key is absent and when its value is not an
        /// invariant-culture integer.
        /// </summary>
        private static int Int(IReadOnlyDictionary<string, string> parts, string key, int fallback) =>
            parts.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

        /// <summary>I giorni del BYDAY con l'eventuale ordinale — la grammatica della <see cref="RecurrenceBlob"/>.</summary>
        private static List<(int Day, int Ordinal)> DayTokens(string byDay)
        {
            var result = new List<(int Day, int Ordinal)>();
            foreach (var raw in byDay.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var v = raw.Trim().ToUpperInvariant();
                var sign = 1; var n = 0; var i = 0;
                // An optional sign and then digits form the ordinal: -1FR gives sign -1 and n 1,
                // and a bare FR gives ordinal 0.
                if (i < v.Length && (v[i] == '+' || v[i] == '-')) { sign = v[i] == '-' ? -1 : 1; i++; }
                while (i < v.Length && char.IsDigit(v[i])) n = n * 10 + (v[i++] - '0');
                // What remains after the sign and digits must match an entry of
                // RecurrenceBlob.Days exactly; its position there is the day index used for mask
                // bits and day types.
                var index = RecurrenceBlob.Days.IndexOf(v[i..]);
                if (index < 0) throw new ApiRecurrenceNotSupported("Giorno «" + raw + "» non riconosciuto.");
                result.Add((index, sign * n));
            }
            // Reached when the value has no entries, such as an empty BYDAY or one made only of
            // commas.
            if (result.Count == 0) throw new ApiRecurrenceNotSupported("Nessun giorno indicato.");
            return result;
        }
    }
}
