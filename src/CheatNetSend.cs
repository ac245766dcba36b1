namespace KonamiCheatMenu
{
    internal static partial class CheatNet
    {
        // One message to one peer, through the game's Steam connection to it.
        private static void Send(SteamConnection to, byte[] message)
        {
            to?.connection.SendMessage(message);
        }
    }
}
