using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace SyneVan
{
    /// <summary>
    /// Ends a race and opens the single shared round the finish is timed in.
    /// </summary>
    /// <remarks>
    /// The finish round is found by name. A round filled by a watch is never reused, so the
    /// phone always times the finish in a round of its own.
    /// </remarks>
    public static class FinishTiming
    {
        /// <summary>The round name a finish is recorded under.</summary>
        public const string RoundName = "Finish";

        /// <summary>The round Mark ping should show when it opens after a race is ended.</summary>
        internal static Guid? ShowBoatsOnOpen { get; set; }

        /// <summary>
        /// Asks how to end the race. Dismissing the sheet, or any answer other than the two
        /// choices, yields Cancel.
        /// </summary>
        public static async Task<EndChoice> AskAsync(Page page)
        {
            const string justEnd = "End race";
            const string endAndTime = "End race and time the boats finishing";
            string? answer = await Dialogs.ShowSheet(page, "End race now? Stops all pending notifications and adds this race to the calendar history.", "Cancel", null, justEnd, endAndTime);
            // The answer is matched against the exact button text, so renaming either constant
            // keeps the match working.
            return answer == justEnd ? EndChoice.JustEnd : answer == endAndTime ? EndChoice.EndAndTime : EndChoice.Cancel;
        }

        /// <summary>
        /// Guarantees the finish round exists before anyone stamps a time into it.
        /// Creates nothing if one is already there.
        /// </summary>
        /// <returns>The id of the finish round. It deliberately does <i>not</i> set
        /// CurrentRoundId — that would renumber the round the race is still on.</returns>
        /// <remarks>
        /// Matching is on the name, ignoring case, and skips any round marked
        /// <see cref="MarkPingRound.FromWatch"/>.
        /// </remarks>
        public static Guid PrepareRound()
        {
            var rounds = FileManager.LoadMarkPings();

            // Only a phone-made round qualifies. If a watch filled a round named "finish", a
            // separate one is still created here.
            var round = rounds.FirstOrDefault(r => string.Equals(r.Name?.Trim(), RoundName, StringComparison.OrdinalIgnoreCase) && !r.FromWatch);

            if (round == null)
                rounds.Add(round = new MarkPingRound { Name = RoundName });
            // Saves even when nothing was added, so the file always holds the round whose id is
            // returned.
            FileManager.SaveMarkPings(rounds);
            return round.Id;
        }

        /// <summary>
        /// Runs after the race has ended. It records which round Mark ping should open on before it
        /// navigates there.
        /// </summary>
        public static async Task OpenAsync(Page page)
        {
            try
            {
                // This is set before navigation so the page can read it when it appears.
                ShowBoatsOnOpen = PrepareRound();
                // This call is not awaited, so navigation goes ahead without waiting for the push.
                // A failure inside it is not caught here.
                WatchSyncBridge.PushFromDiskAsync();
                await Shell.Current.GoToAsync("//handicap/markping");
            }
            catch (Exception ex)
            {
                // A failed navigation must not undo the finish — the race is already over by
                // the time this runs.
                CrashLog.Record("Open finish timing", ex);
                await Dialogs.ShowAlert(page, "Finish timing unavailable", "The race is ended, but Mark ping wouldn't open.\n\n" + ex.GetType().Name + ": " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Cancel is first, so default(EndChoice) means nothing was chosen.
        /// </summary>
        public enum EndChoice { Cancel, JustEnd, EndAndTime }
    }
}
