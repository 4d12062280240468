// O código de saída de um trabalho que o app roda num processo próprio (por exemplo, elevado): o
// trabalho põe 2 quando termina com avisos e 1 quando falha, e Program.Main devolve este valor a
// quem iniciou o processo (Elevation.RunSelfAsync). 0 = tudo certo.
internal static class ExecutionControl
{
    internal static int LastExitCode;
}
