using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>One checkbox of the total optimisation surface, after its cards were expanded:
/// either an un-applied card on its own, or every individual piece of a double card.</summary>
sealed class TotalPick
{
    internal string Id;
    /// <summary>For the result lines: the card box a member belongs to, null for a card
    /// that is alone on its row.</summary>
    internal string Group;
    internal bool Target;
}

/// <summary>
/// One catalogued setting handled by Otimização TOTAL, and what the user decided about it.
/// </summary>
sealed class TotalStep
{
    internal TotalPick Pick;
    internal FeatureDefinition Feature;
    internal bool? Current;
    /// <summary>Why the setting could not be read.</summary>
    internal string ReadError;
    internal string NotApplicable;
    /// <summary>Whether the setting needs the administrator.</summary>
    internal bool Admin;

    internal bool Chosen = true;
    internal bool? After;
    internal string Outcome;
    internal string Reason;

    /// <summary>
    /// A step that does not apply is never counted as correct, whatever it reads.
    /// </summary>
    internal bool AlreadyCorrect { get { return NotApplicable == null && Current.HasValue && Current.Value == Pick.Target; } }
    /// <summary>
    /// Planned needs all three: chosen by the user, applicable, and not already at its target.
    /// </summary>
    internal bool Planned { get { return Chosen && NotApplicable == null && !AlreadyCorrect; } }
    /// <summary>
    /// Guards a null Feature, unlike ItemId, which needs Feature set.
    /// </summary>
    internal bool Restart { get { return Feature != null && (Feature.Setting.Restart || Feature.Setting.SignOut); } }
    /// <summary>The item id of this step's target value.</summary>
    internal string ItemId { get { return Feature.DesiredItemId(Pick.Target); } }
}

/// <summary>Everything about one worker session.</summary>
sealed class TotalRun
{
    internal string RequestId;
    internal bool Started;
    internal bool PermissionDenied;
    internal bool UserCancelled;
    /// <summary>Why the session could not start at all. Null once it ran.</summary>
    internal string NotStarted;
    /// <summary>
    /// Keys are compared ordinally, so ids that differ only in case stay separate entries.
    /// </summary>
    internal readonly Dictionary<string, StepResult> Steps = new Dictionary<string, StepResult>(StringComparer.Ordinal);
    internal string[] ItemIds = new string[0];
}
