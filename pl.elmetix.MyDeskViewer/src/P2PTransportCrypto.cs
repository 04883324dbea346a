/*
 * Seals and opens peer datagrams with AES-GCM, using a key derived for each sender-to-receiver
 * direction from a shared 32-byte master key. The encrypt path checks the hex inputs and that the
 * ids are positive. It then writes a 36-byte plaintext header (magic, token, sid, sourceId, seq,
 * length) and encrypts the payload with that header as associated data. The decrypt path checks
 * the magic and size, parses the header, and rebuilds the same key and nonce from the header
 * fields plus its own destination id. GCM authentication then rejects any mismatch.
 */
#nullable disable
using System;
using System.Security.Cryptography;
using System.Text;
namespace pl.elmetix.MyDeskViewer
{
    internal static class P2PTransportCrypto
    {
        private const int TokenBytes = 16;
        private const int MasterKeyBytes = 32;
        private const int TagBytes = 16;
        /// <summary>
        /// The header is 36 bytes: a 4-byte magic, the 16-byte token, and four 4-byte big-endian
        /// integers.
        /// </summary>
        private const int HeaderBytes = TokenBytes + 20;

        public static bool IsEncryptedDatagram(byte[] data)
        {
            // Only the magic and the 52-byte minimum (header plus tag) are checked here. The
            // declared payload length is checked later, in TryDecryptDatagram.
            return data != null
                   && data.Length >= HeaderBytes + TagBytes
                   && data[0] == (byte)'P'
                   && data[1] == (byte)'2'
                   && data[2] == (byte)'E'
                   && data[3] == (byte)'1';
        }

        /// <summary>
        /// Builds an AES-GCM encrypted P2P datagram.
        ///
        /// Datagram layout:
        /// magic(4) + token(16) + sid(4) + sourceId(4) + seq(4) + payloadLength(4) + ciphertext + tag(16)
        /// </summary>
        public static byte[] TryEncryptDatagram(string tokenHex, string masterKeyHex, int sid, int sourceId, int destinationId, int seq, byte[] payload)
        {
            try
            {
                // The token must be 32 hex characters, which decode to the 16 bytes TokenBytes
                // expects. The master key must be 64 hex characters, which decode to 32 bytes.
                if (string.IsNullOrWhiteSpace(tokenHex) || tokenHex.Length != MasterKeyBytes)
                    return null;

                if (string.IsNullOrWhiteSpace(masterKeyHex) || masterKeyHex.Length != MasterKeyBytes * 2)
                    return null;

                // destinationId is never written into the datagram. It only selects the direction
                // key, so the receiver must pass its own id for the keys to match.
                if (sid <= 0 || sourceId <= 0 || destinationId <= 0 || seq <= 0 || payload == null || payload.Length == 0)
                    return null;

                // FromHexString throws on non-hex characters, and the catch turns that into a null
                // result.
                byte[] token = Convert.FromHexString(tokenHex);
                byte[] masterKey = Convert.FromHexString(masterKeyHex);
                byte[] key = DeriveDirectionKey(masterKey, sourceId, destinationId);
                byte[] nonce = BuildNonce(sid, sourceId, seq);

                // For example, a 100-byte payload gives a 152-byte datagram, with the ciphertext
                // at offsets 36 to 135 and the tag at 136 to 151.
                byte[] output = new byte[HeaderBytes + payload.Length + TagBytes];
                int offset = 0;

                output[offset++] = (byte)'P';
                output[offset++] = (byte)'2';
                output[offset++] = (byte)'E';
                output[offset++] = (byte)'1';

                Buffer.BlockCopy(token, 0, output, offset, token.Length);
                offset += token.Length;

                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(offset, 4), sid);
                offset += 4;
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(offset, 4), sourceId);
                offset += 4;
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(offset, 4), seq);
                offset += 4;
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(offset, 4), payload.Length);
                offset += 4;

                Span<byte> ciphertext = output.AsSpan(HeaderBytes, payload.Length);
                Span<byte> tag = output.AsSpan(HeaderBytes + payload.Length, TagBytes);
                // The whole header is authenticated, so changing the token, sid, sourceId, seq or
                // length after sealing makes decryption fail.
                ReadOnlySpan<byte> aad = output.AsSpan(0, HeaderBytes);

                using AesGcm aesGcm = new AesGcm(key, TagBytes);
                aesGcm.Encrypt(nonce, payload, ciphertext, tag, aad);
                CryptographicOperations.ZeroMemory(key);

                return output;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decrypts an AES-GCM P2P datagram and exposes the sender identity placed into AAD.
        /// </summary>
        public static bool TryDecryptDatagram(byte[] data, string masterKeyHex, int destinationId, int maxPayloadBytes, out string tokenHex, out int sid, out int sourceId, out int seq, out byte[] payload)
        {
            // Every out value gets a default first. Values parsed before a later check fails keep
            // their parsed contents on the false return.
            tokenHex = "";
            sid = 0;
            sourceId = 0;
            seq = 0;
            payload = null;

            try
            {
                if (!IsEncryptedDatagram(data))
                    return false;

                if (string.IsNullOrWhiteSpace(masterKeyHex) || masterKeyHex.Length != MasterKeyBytes * 2)
                    return false;

                if (destinationId <= 0)
                    return false;

                int offset = 4;
                byte[] tokenBytes = new byte[TokenBytes];
                Buffer.BlockCopy(data, offset, tokenBytes, 0, TokenBytes);
                offset += TokenBytes;

                // The token is returned as lowercase hex.
                tokenHex = Convert.ToHexString(tokenBytes).ToLowerInvariant();

                sid = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
                offset += 4;

                sourceId = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
                offset += 4;

                seq = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
                offset += 4;

                int payloadLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
                offset += 4;

                // payloadLength must lie in 1..maxPayloadBytes, so a maxPayloadBytes of zero or
                // less rejects every datagram.
                if (sid <= 0 || sourceId <= 0 || seq <= 0 || payloadLength <= 0 || payloadLength > maxPayloadBytes)
                    return false;

                // The declared length must account for every byte exactly, so truncated or padded
                // datagrams are rejected before any decryption.
                if (HeaderBytes + payloadLength + TagBytes != data.Length)
                    return false;

                byte[] masterKey = Convert.FromHexString(masterKeyHex);
                byte[] key = DeriveDirectionKey(masterKey, sourceId, destinationId);
                byte[] nonce = BuildNonce(sid, sourceId, seq);

                byte[] plaintext = new byte[payloadLength];

                ReadOnlySpan<byte> ciphertext = data.AsSpan(HeaderBytes, payloadLength);
                ReadOnlySpan<byte> tag = data.AsSpan(HeaderBytes + payloadLength, TagBytes);
                ReadOnlySpan<byte> aad = data.AsSpan(0, HeaderBytes);

                using AesGcm aesGcm = new AesGcm(key, TagBytes);
                // A wrong key, direction, nonce field or altered byte makes Decrypt throw on tag
                // mismatch. The catch maps that to false with a null payload.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, aad);
                CryptographicOperations.ZeroMemory(key);

                payload = plaintext;
                return true;
            }
            catch
            {
                payload = null;
                return false;
            }
        }

        /// <summary>
        /// HMAC-SHA256 over an ASCII label holding both ids gives a 32-byte AES-256 key. Swapping
        /// the ids changes the label, for example from 5-&gt;9 to 9-&gt;5, so each direction gets
        /// its own key.
        /// </summary>
        private static byte[] DeriveDirectionKey(byte[] masterKey, int sourceId, int destinationId)
        {
            byte[] context = Encoding.ASCII.GetBytes($"eView-P2P-AESGCM-v1:{sourceId}->{destinationId}");

            using HMACSHA256 hmac = new HMACSHA256(masterKey);
            return hmac.ComputeHash(context);
        }

        /// <summary>
        /// The 12-byte GCM nonce is sid, sourceId and seq as big-endian integers. It repeats
        /// whenever all three values repeat under the same direction key.
        /// </summary>
        private static byte[] BuildNonce(int sid, int sourceId, int seq)
        {
            byte[] nonce = new byte[12];

            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(0, 4), sid);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(4, 4), sourceId);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(nonce.AsSpan(8, 4), seq);

            return nonce;
        }
    }
}
