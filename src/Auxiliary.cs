namespace MivaRo.WorldSpawnManager.Auxiliary
{
    internal static class AuxiliaryProbe { }
}
