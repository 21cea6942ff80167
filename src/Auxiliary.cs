// WorldSpawnMenu.cs imports this namespace; nothing it uses from it is missing elsewhere.
namespace MivaRo.WorldSpawnManager.Auxiliary
{
}
