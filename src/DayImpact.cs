// Um dia da série do painel de impacto (DailyImpact): RAM e disco liberados e ações feitas.
public class DayImpact {
    public string Day { get; set; }
    public long Ram { get; set; }
    public long Disk { get; set; }
    public int Actions { get; set; }
}
