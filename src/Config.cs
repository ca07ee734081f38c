/*
 * Holds compile-time constants: the server address, the Base64 public key that Signature checks
 * against, and the version string.
 */
namespace RivenLauncher
{
    internal static class Config
    {
        public const string ServerUrl = "https://api.updates.example";
        // Открытый ключ Ed25519 (Base64) для проверки подписи ответов сервера.
        public const string PublicKey = "uzYRjPwhxuUHMoIrXxmF4nx9URKOi3lsk7TcRTKv6Lg=";
        public const string Version = "1.0.0.0";
    }
}
