/*
 * Implements the RC4 stream cipher and uses it to encrypt and decrypt whole files. PrepareKey
 * schedules the 256-byte state from a key, after which each Cipher call continues the same
 * keystream. Calls must therefore follow the data order, and decryption must start from the same
 * key and offset. EncryptFile prefixes the output with an 8-byte plain header holding a CRC and
 * the input length, and mixes that header into the key. DecryptFile reads the header back to
 * rebuild the same key, checks the length before decrypting and compares a CRC of the result
 * afterwards.
 */
using System;
using System.IO;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// RC4 ストリーム暗号によるデータとファイルの暗号化
    /// </summary>
    public class RC4
    {
        /// <summary>
        /// Holds the caller's array itself; array assignment copies only the reference.
        /// </summary>
        private byte[] key;
        /// <summary>
        /// x and y are the two keystream indexes; together with state they carry the cipher
        /// position from one Cipher call to the next.
        /// </summary>
        private byte x;
        private byte y;
        /// <summary>
        /// Counts the bytes processed since the last PrepareKey.
        /// </summary>
        private uint step;
        private byte[] state;
        /// <summary>
        /// Size of the plain header written before the ciphertext: 4 bytes of CRC and 4 bytes of
        /// length.
        /// </summary>
        private const uint rc4_hlen = 8;
        /// <summary>
        /// インスタンスの初期化
        /// </summary>
        public RC4()
        {
            key = null;
            x = 0;
            y = 0;
            step = 0;
            state = new byte[256];
        }
       /// <summary>
        /// 秘密鍵をセットする
        /// </summary>
        /// <param name="key_data">秘密鍵のバッファ</param>
        /// <param name="init_step">初期化ステップ 0 ならばなし</param>
        public void PrepareKey(byte[] key_data, uint init_step)
        {
            int i = 0;
            int j = 0;
            int k = 0;
            byte tmp = 0;

            /* 秘密鍵をコピー */
            key = key_data;

            /* 状態テーブルの初期化 */
            for (i = 0; i < 256; i++ )
            {
                state[i] = (byte)i;
            }
            x = 0;
            y = 0;
            step = 0;

            /* 鍵を基に状態テーブルの入れ替え */
            j = 0;
            k = 0;
            /* 256回入れ替える */
            for ( i = 0; i < 256; i++ )
            {
                // key must hold at least one byte, since an empty key throws at key[0]. The key is
                // read cyclically through k, so a 3-byte key is used as k0 k1 k2 k0 and so on.
                j = ( ( key[k] + state[i] + j ) & 0xff );
                tmp = state[i];
                state[i] = state[j];
                state[j] = tmp;
                k = (k+1) % key.Length;
            }

            /* 初期化ステップ */
            if ( init_step != 0)
            {
                // Discards init_step keystream bytes by enciphering a zero buffer and dropping the
                // output; both sides must use the same init_step to stay in step.
                byte[] dummy_buf = new byte[ init_step ];
                Cipher(dummy_buf);
            }
        }
        /// <summary>
        /// データの暗号化と復号化を行う
        /// </summary>
        /// <param name="input">入力データ</param>
        /// <returns>出力データ</returns>
        public byte[] Cipher(byte[] input)
        {
            // The output is a new array of the same length and the input is left unchanged. The
            // same call both encrypts and decrypts, because it only XORs with the keystream.
            byte[] buf = new byte[input.Length];

            int i = 0;
            int j = 0;
            byte tmp = 0;

            for ( i = 0; i < input.Length; i++ )
            {
                /* 状態テーブルの入れ替え */
                x = (byte)( ( x + 1 ) & 0xff );
                y = (byte)( ( state[x] + y ) & 0xff );
                tmp = state[x];
                state[x] = state[y];
                state[y] = tmp;
                // The keystream byte is state at index (state[x] + state[y]) mod 256.
                j = (state[x] + state[y]) & 0xff;

                /* 鍵のストリームを生成して入力データと XOR をとる */
                buf[i] = (byte)( state[j] ^ input[i] );
                /* 暗号化処理回数の更新 */
                step++;
            }
			return buf;
        }
        /// <summary>
        /// ファイルを暗号化する
        /// </summary>
        /// <param name="input_file_name">暗号化対象ファイル</param>
        /// <param name="output_file_name">暗号化されたファイル</param>
        /// <param name="key">秘密鍵</param>
        public bool EncryptFile(string input_file_name, string output_file_name, byte[] key)
        {
            bool res = false;
            try
            {
                // The CRC comes from a separate pass over the input, made before encryption
                // starts.
                uint file_crc = CRC32.CalcFileCrc32(input_file_name);

                using FileStream fi = new FileStream(input_file_name, FileMode.Open, FileAccess.Read);
                BinaryReader bin = new BinaryReader(fi);

                using FileStream fo = new FileStream(output_file_name, FileMode.Create, FileAccess.ReadWrite);
                BinaryWriter bout = new BinaryWriter(fo);

                byte[] state = new byte[ rc4_hlen + key.Length ];

                Array.Copy(BitConverter.GetBytes(file_crc), 0, state, 0, 4);
                // Copies the first four of the eight bytes of the 64-bit length (the low half on a
                // little-endian machine), so the header stores the length modulo 2^32.
                Array.Copy(BitConverter.GetBytes(fi.Length), 0, state, 4, 4);
                Array.Copy(key, 0, state, rc4_hlen, key.Length);
                // The RC4 key is the header followed by the caller's key, so every file gets a key
                // that depends on its CRC and length; decryption rebuilds the same header to
                // recover it.
                PrepareKey(state, 0);

                // Only the 8 header bytes are written, in plain form; the caller's key is not
                // stored.
                bout.Write(state, 0, (int)rc4_hlen);

                byte[] buffer = bin.ReadBytes(1024 * 4);

                // BinaryReader.ReadBytes returns an empty array at the end of the stream, which
                // ends the loop. The 4096-byte chunks share one continuing keystream.
                while (buffer.Length != 0)
                {
                    bout.Write(Cipher(buffer));
                    buffer = bin.ReadBytes(1024 * 4);
                }

                bin.Close();
                fi.Close();
                bout.Close();
                fo.Close();
                res = true;
            }
            catch
            {
                // Any failure returns false; by then the output file may already exist with
                // partial content.
                res = false;
            }
            return res;
        }
        /// <summary>
        /// 暗号化されたファイルを復号化する
        /// </summary>
        /// <param name="input_file_name">暗号化されたファイル</param>
        /// <param name="output_file_name">復号化したファイル</param>
        /// <param name="key">秘密鍵</param>
        public bool DecryptFile(string input_file_name, string output_file_name, byte[] key)
        {
            bool res = false;
            try
            {
                using FileStream fi = new FileStream(input_file_name, FileMode.Open, FileAccess.Read);
                BinaryReader bin = new BinaryReader(fi);

                byte[] state = new byte[ rc4_hlen + key.Length ];

                // ReadBytes returns fewer than 8 bytes for a short file, and Array.Copy then
                // throws, so the method returns false.
                Array.Copy(bin.ReadBytes((int)rc4_hlen), 0, state, 0, rc4_hlen);
                Array.Copy(key, 0, state, rc4_hlen, key.Length);
                PrepareKey(state, 0);

                uint file_crc = BitConverter.ToUInt32(state, 0);

                // The stored length plus the 8-byte header must equal the encrypted file's length;
                // a 1000-byte plaintext gives a 1008-byte file. On a mismatch no output file is
                // created.
                if (BitConverter.ToUInt32(state, 4) + rc4_hlen == fi.Length)
                {
                    uint crc_work = 0;

                    using FileStream fo = new FileStream(output_file_name, FileMode.Create, FileAccess.ReadWrite);
                    BinaryWriter bout = new BinaryWriter(fo);

                    byte[] buffer = bin.ReadBytes(1024 * 4);

                    while (buffer.Length != 0)
                    {
                        byte[] work = Cipher(buffer);
                        // The CRC is carried across chunks starting from 0, and it is compared
                        // with the header value only after the whole output is written.
                        crc_work = CRC32.CalcEtherCrc32(crc_work, work);
                        bout.Write(work);
                        buffer = bin.ReadBytes(1024 * 4);
                    }
                    bout.Close();
                    fo.Close();
                    // A CRC mismatch returns false but leaves the decrypted file on disk.
                    if (crc_work == file_crc)
                    {
                        res = true;
                    }
                    else
                    {
                        res = false;
                    }
                }
                else
                {
                    res = false;
                }
                bin.Close();
                fi.Close();
            }
            catch
            {
                res = false;
            }
            return res;
        }
    }
}
