/*
 * Parses a server reply envelope, rebuilds a canonical byte form of its flat payload and returns
 * the payload only if its Ed25519 signature verifies against the configured public key, throwing
 * LaunchError otherwise. VerifiedPayload drives the flow: Canonical and Str serialize, and
 * Ed25519.Verify decodes points, hashes and compares curve multiples. Ed25519 keeps no mutable
 * state, and its static fields are computed once in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RivenLauncher
{
    internal static class Signature
    {
        // Требует верную подпись всего `payload` перед использованием его полей.
        public static Dictionary<string, object> VerifiedPayload(string json)
        {
            // The envelope needs a "payload" object and a Base64 "signature" string; a missing key
            // or malformed Base64 throws before any verification.
            Dictionary<string, object> envelope = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            Dictionary<string, object> payload = envelope["payload"] as Dictionary<string, object>;
            byte[] sig = Convert.FromBase64String((string)envelope["signature"]);
            // The signature covers the canonical re-serialization, not the received text, so key
            // order and whitespace in the reply do not matter.
            if (payload == null || !Ed25519.Verify(Convert.FromBase64String(
                Config.Setting("RIVEN_PUBLIC_KEY", Config.PublicKey)), Canonical(payload), sig))
            {
                throw new LaunchError("Ответ сервера не прошёл проверку подлинности. Загрузка остановлена.");
            }
            return payload;
        }

        // Каноническое представление: ключи в порядке ordinal,
        // не-ASCII без экранирования, целые без десятичной части.
        private static byte[] Canonical(Dictionary<string, object> payload)
        {
            List<string> keys = new List<string>(payload.Keys);
            // Ordinal sorting makes the output independent of dictionary order; "B" sorts before
            // "a".
            keys.Sort(string.CompareOrdinal);
            StringBuilder sb = new StringBuilder("{");
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Str(sb, keys[i]);
                sb.Append(':');
                object v = payload[keys[i]];
                // Only flat values are accepted; nested objects, arrays, non-integer numbers and
                // any other type end loading with an error.
                if (v == null) sb.Append("null");
                else if (v is bool) sb.Append((bool)v ? "true" : "false");
                else if (v is string) Str(sb, (string)v);
                else if (v is int || v is long) sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
                else throw new LaunchError("Неподдерживаемый ответ сервера.");
            }
            // UTF-8 encodes the unescaped non-ASCII characters directly as multi-byte sequences.
            return Encoding.UTF8.GetBytes(sb.Append('}').ToString());
        }

        private static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c == '\b') sb.Append("\\b");
                else if (c == '\f') sb.Append("\\f");
                else if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }

    // Проверка подписи Ed25519 (RFC 8032) для .NET Framework 4.x на BigInteger.
    internal static class Ed25519
    {
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        private static readonly BigInteger L = BigInteger.Pow(2, 252)
            + BigInteger.Parse("27742317777372353535851937790883648493");
        private static readonly BigInteger D = Mod((-121665) * Inv(121666));
        private static readonly BigInteger I = BigInteger.ModPow(2, (P - 1) / 4, P);
        private static readonly BigInteger[] B = MakeBase();

        private static BigInteger Mod(BigInteger a)
        {
            // BigInteger % keeps the dividend's sign, so −3 % P gives −3; adding P yields P − 3,
            // which keeps every result in [0, P).
            BigInteger r = a % P;
            return r.Sign < 0 ? r + P : r;
        }

        private static BigInteger Inv(BigInteger a)
        {
            // Fermat inverse a^(P−2) mod P; an input that is 0 mod P returns 0.
            return BigInteger.ModPow(Mod(a), P - 2, P);
        }

        private static BigInteger FromLe(byte[] b, int offset, int len)
        {
            // The constructor reads little-endian two's complement, so the extra zero high byte
            // stops a set top bit from making the value negative.
            byte[] a = new byte[len + 1]; // дополнение нулём: значение без знака
            Array.Copy(b, offset, a, 0, len);
            return new BigInteger(a);
        }

        // x по y и знаковому биту; -1 обозначает, что такой точки нет.
        private static BigInteger RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return -1;
            // From the curve equation −x² + y² = 1 + d·x²·y² it follows that x² = (y² − 1)/(d·y² +
            // 1).
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            if (x2.IsZero)
            {
                return sign == 1 ? -1 : BigInteger.Zero;
            }
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero)
            {
                x = Mod(x * I);
            }
            // A remaining mismatch means x2 has no square root, so y is not on the curve.
            if (!Mod(x * x - x2).IsZero) return -1;
            // Picks the root whose low bit equals the encoded sign; x = 0 with sign 1 was already
            // rejected.
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        private static BigInteger[] MakeBase()
        {
            // The base point has y = 4/5 and even x.
            BigInteger y = Mod(4 * Inv(5));
            BigInteger x = RecoverX(y, 0);
            return new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
        }

        // Точка в координатах extended (X, Y, Z, T). null: плохая кодировка.
        private static BigInteger[] Decode(byte[] b, int offset)
        {
            byte[] re = new byte[32];
            Array.Copy(b, offset, re, 0, 32);
            // The top bit of the last byte carries x's sign; clearing it leaves the 255-bit y.
            int sign = re[31] >> 7;
            re[31] &= 0x7f;
            BigInteger y = FromLe(re, 0, 32);
            BigInteger x = RecoverX(y, sign);
            if (x.Sign < 0) return null;
            return new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
        }

        // Сложение точек в координатах extended.
        private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            // These unified formulas also work when p equals q, which is why Mul doubles with
            // Add(p, p).
            BigInteger A = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger B = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger C = Mod(2 * p[3] * q[3] * D);
            BigInteger E = Mod(2 * p[2] * q[2]);
            BigInteger F = B - A, G = E - C, H = E + C, Ix = B + A;
            return new BigInteger[] { Mod(F * G), Mod(H * Ix), Mod(G * H), Mod(F * Ix) };
        }

        private static BigInteger[] Mul(BigInteger s, BigInteger[] p)
        {
            // Starts from the neutral point (0, 1, 1, 0) and scans s from its lowest bit; for s =
            // 5 (binary 101) it adds p and 4p, giving 5p.
            BigInteger[] q = { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            for (; s > 0; s >>= 1)
            {
                if (!s.IsEven) q = Add(q, p);
                p = Add(p, p);
            }
            return q;
        }

        private static bool Equal(BigInteger[] p, BigInteger[] q)
        {
            // Compares affine x = X/Z and y = Y/Z by cross-multiplying, which avoids inversions; T
            // is ignored.
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        // Проверяет S·B == R + k·A, где k = SHA-512(R || A || msg) mod L.
        public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
        {
            // Wrong lengths, undecodable points or S ≥ L return false without throwing, and
            // VerifiedPayload turns false into LaunchError.
            if (pub.Length != 32 || sig.Length != 64) return false;
            BigInteger[] A = Decode(pub, 0);
            BigInteger[] R = Decode(sig, 0);
            if (A == null || R == null) return false;
            BigInteger S = FromLe(sig, 32, 32);
            if (S >= L) return false;
            byte[] h;
            using (SHA512 sha = SHA512.Create())
            {
                // The hash input is R (the first 32 signature bytes), then the public key, then
                // the message.
                byte[] buf = new byte[64 + msg.Length];
                Array.Copy(sig, 0, buf, 0, 32);
                Array.Copy(pub, 0, buf, 32, 32);
                Array.Copy(msg, 0, buf, 64, msg.Length);
                h = sha.ComputeHash(buf);
            }
            // The 64-byte digest is read as an unsigned little-endian integer and reduced mod L.
            BigInteger k = FromLe(h, 0, 64) % L;
            return Equal(Mul(S, B), Add(R, Mul(k, A)));
        }
    }
}
