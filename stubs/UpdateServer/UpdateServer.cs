/*
 * Stand-in for the update server, which can't be had here. At start it packs the stand-in
 * application beside it ("Riven Tool.exe") with a riven_install.json marker into a zip, makes an
 * Ed25519 key pair and prints RIVEN_SERVER_URL and RIVEN_PUBLIC_KEY for the launcher. Then it
 * serves on 127.0.0.1 GET /api/v1/updates/bootstrap, the signed descriptor of that zip, and
 * GET /api/v1/updates/download/<zip name>, the zip itself; any other request gets 404.
 * Usage: mono UpdateServer.exe <port> [--unavailable]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace RivenUpdateServer
{
    static class UpdateServer
    {
        const string Version = "1.0.0";
        const long Build = 1;
        const string ZipName = "riven-tool-1.0.0-b1.zip";

        static int Main(string[] args)
        {
            int port = Int32.Parse(args[0]);
            bool available = Array.IndexOf(args, "--unavailable") < 0;
            byte[] exe = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Riven Tool.exe"));
            byte[] zip = Pack(exe);

            Ed25519KeyPairGenerator generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();

            SortedDictionary<string, object> payload = new SortedDictionary<string, object>(StringComparer.Ordinal);
            payload["type"] = "bootstrap";
            payload["available"] = available;
            payload["size"] = (long)zip.Length;
            payload["sha256"] = Hex(zip);
            payload["download_path"] = "/api/v1/updates/download/" + ZipName;
            payload["exe_sha256"] = Hex(exe);
            payload["exe_sha256_by_version"] = Version + "+b" + Build + "=" + Hex(exe);
            byte[] canonical = Encoding.UTF8.GetBytes(Canonical(payload));
            Ed25519Signer signer = new Ed25519Signer();
            signer.Init(true, keys.Private);
            signer.BlockUpdate(canonical, 0, canonical.Length);
            byte[] bootstrap = Encoding.UTF8.GetBytes("{\"payload\":" + Encoding.UTF8.GetString(canonical)
                + ",\"signature\":\"" + Convert.ToBase64String(signer.GenerateSignature()) + "\"}");

            string url = "http://127.0.0.1:" + port;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Console.WriteLine("RIVEN_SERVER_URL=" + url);
            Console.WriteLine("RIVEN_PUBLIC_KEY=" + Convert.ToBase64String(((Ed25519PublicKeyParameters)keys.Public).GetEncoded()));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                byte[] body = null;
                if (context.Request.HttpMethod == "GET" && path == "/api/v1/updates/bootstrap") body = bootstrap;
                else if (context.Request.HttpMethod == "GET" && path == (string)payload["download_path"]) body = zip;
                if (body == null) context.Response.StatusCode = 404;
                else
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        static byte[] Pack(byte[] exe)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    using (Stream s = archive.CreateEntry("Riven Tool.exe").Open()) s.Write(exe, 0, exe.Length);
                    byte[] marker = Encoding.UTF8.GetBytes("{\"product\": \"Riven Tool\", \"version\": \""
                        + Version + "\", \"build\": " + Build + "}");
                    using (Stream s = archive.CreateEntry("riven_install.json").Open()) s.Write(marker, 0, marker.Length);
                }
                return ms.ToArray();
            }
        }

        static string Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // The bytes that the launcher's Signature.Canonical rebuilds: keys in ordinal order, no
        // white space, non-ASCII unescaped, integers without a fraction, the same escaping.
        static string Canonical(SortedDictionary<string, object> payload)
        {
            StringBuilder sb = new StringBuilder("{");
            foreach (KeyValuePair<string, object> pair in payload)
            {
                if (sb.Length > 1) sb.Append(',');
                Str(sb, pair.Key);
                sb.Append(':');
                if (pair.Value is bool) sb.Append((bool)pair.Value ? "true" : "false");
                else if (pair.Value is long) sb.Append(((long)pair.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
                else Str(sb, (string)pair.Value);
            }
            return sb.Append('}').ToString();
        }

        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                int i = "\"\\\n\r\t\b\f".IndexOf(c);
                if (i >= 0) sb.Append('\\').Append("\"\\nrtbf"[i]);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
