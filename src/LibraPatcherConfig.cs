/// <summary>
/// Holds the host names for the patch server and the game server as constants.
/// </summary>
internal static class LibraPatcherConfig {
    public const string HOST = "patch-server.example";
    public const string GAME_HOST = "patch-server.example";
}
