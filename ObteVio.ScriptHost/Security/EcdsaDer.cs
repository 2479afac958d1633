/*
 * Validates ECDSA signatures in DER form (a SEQUENCE holding two INTEGERs) and converts them to
 * and from the fixed 64-byte form made of two 32-byte halves. IsStrictDer accepts only the one
 * minimal encoding of each value, and each value must be below the Order bound. DerToP1363 calls
 * that check first and then parses without any further bounds tests.
 */
using System;
using System.Collections.Generic;
namespace ObteVio.ScriptHost.Security;
public static class EcdsaDer
{
    static readonly byte[] Order = TrustedKeyring.DecodeHex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");

    public static bool IsStrictDer(byte[] signature)
    {
        // The 8 to 72 byte range, plus the rule that byte 1 equals the remaining length, admits
        // only a short-form SEQUENCE length with no trailing bytes.
        if (signature is null || signature.Length < 8 || signature.Length > 72
            || signature[0] != 0x30 || signature[1] != signature.Length - 2) return false;
        int offset = 2;
        return ReadInteger(signature, ref offset) && ReadInteger(signature, ref offset) && offset == signature.Length;
    }

    static bool ReadInteger(byte[] der, ref int offset)
    {
        // Needs a 0x02 tag and a length byte. A set top bit in the first content byte would make
        // the value negative, so that is refused.
        if (offset + 2 > der.Length || der[offset++] != 0x02) return false;
        int length = der[offset++];
        if (length < 1 || length > 33 || offset + length > der.Length || (der[offset] & 0x80) != 0) return false;
        // A leading zero is refused unless the next byte has its top bit set, so 00 7F fails and
        // 00 80 passes. A 33-byte value is allowed only as that pad plus 32 bytes. A lone 00,
        // which is zero, is refused.
        if (length > 1 && der[offset] == 0 && (der[offset + 1] & 0x80) == 0) return false;
        if (length == 33 && der[offset] != 0) return false;
        if (length == 1 && der[offset] == 0) return false;
        // Skips the pad byte. Only 32-byte magnitudes are compared, because shorter ones are
        // always below Order. A value equal to or above Order is rejected.
        int magnitude = offset + (der[offset] == 0 ? 1 : 0);
        int magnitudeLength = offset + length - magnitude;
        if (magnitudeLength == Order.Length)
        {
            int comparison = 0;
            for (int i = 0; i < Order.Length && comparison == 0; i++)
                comparison = der[magnitude + i].CompareTo(Order[i]);
            if (comparison >= 0) return false;
        }
        offset += length;
        return true;
    }

    public static byte[] DerToP1363(byte[] der)
    {
        if (!IsStrictDer(der)) throw new FormatException("Signature is not strict P-256 DER.");
        var result = new byte[64];
        int offset = 2;
        for (int part = 0; part < 2; part++)
        {
            // Skips the 0x02 tag, drops the pad byte of a 33-byte value and right-aligns the rest
            // in its 32-byte half. For example, a 31-byte s is copied to result[33..63] and
            // result[32] stays zero.
            offset++;
            int length = der[offset++];
            if (length == 33) { offset++; length--; }
            Buffer.BlockCopy(der, offset, result, part * 32 + 32 - length, length);
            offset += length;
        }
        return result;
    }

    public static byte[] P1363ToDer(byte[] p1363)
    {
        if (p1363 is null || p1363.Length != 64) throw new FormatException("P-256 P1363 signatures contain 64 bytes.");
        var body = new List<byte>();
        for (int part = 0; part < 2; part++)
        {
            // Strips leading zeros but always keeps at least one byte, then adds a 00 pad if the
            // top bit is set. A half 00 00 8A… becomes 02 1F 00 8A…, which is 30 significant bytes
            // plus the pad. The body is at most 70 bytes, so single-byte lengths always suffice.
            int offset = part * 32, end = offset + 32;
            while (offset < end - 1 && p1363[offset] == 0) offset++;
            bool pad = (p1363[offset] & 0x80) != 0;
            body.Add(2); body.Add((byte)(end - offset + (pad ? 1 : 0)));
            if (pad) body.Add(0);
            while (offset < end) { body.Add(p1363[offset]); offset++; }
        }
        var der = new List<byte> { 0x30, (byte)body.Count };
        der.AddRange(body);
        return der.ToArray();
    }
}
