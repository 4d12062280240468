/// <summary>
/// One line of advice about the CS2 launch options (Cs2.Advise).
/// </summary>
public class LaunchAdvice
{
    /// <summary>The whole option group as typed ("-tickrate 128"), or the option to add.</summary>
    public string Option { get; set; }
    public string Text { get; set; }
    /// <summary>True: the option should go. False: a notice or an option to add.</summary>
    public bool Remove { get; set; }
}
