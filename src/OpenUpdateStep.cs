/// <summary>O passo que OpenUpdatePlan.Next escolhe ao abrir o app.</summary>
internal enum OpenUpdateStep
{
    Nothing,
    Download,
    Announce
}
