/*
 * Holds compile-time constants: the server address, the Base64 public key that Signature checks
 * against, and the version string. Setting lets the environment replace the first two.
 */
using System;

namespace RivenLauncher
{
    internal static class Config
    {
        public const string ServerUrl = "https://api.updates.example";
        // Открытый ключ Ed25519 (Base64) для проверки подписи ответов сервера.
        public const string PublicKey = "uzYRjPwhxuUHMoIrXxmF4nx9URKOi3lsk7TcRTKv6Lg=";
        public const string Version = "1.0.0.0";

        // Like RIVEN_LAUNCH_DIR for the data folder, a non-empty RIVEN_SERVER_URL or
        // RIVEN_PUBLIC_KEY replaces the built-in value; every reply is still verified.
        public static string Setting(string variable, string builtIn)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            return String.IsNullOrEmpty(value) ? builtIn : value;
        }
    }
}
