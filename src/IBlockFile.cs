// Arquivo de teste do disco visto em blocos (StabilityCheck.VerifyBlocks):
// grava e lê blocos inteiros em sequência; Rewind volta ao início.
internal interface IBlockFile
{
    void Write(byte[] block);
    void Rewind();
    void Read(byte[] block);
}
