/*
 * Reads Intel HEX or Motorola S-record text into a list of HexDataSegment objects, each a start
 * address plus bytes at consecutive addresses, and records any entry address the file gives.
 * ParseFile fills Segments and EntryAddress, which the other methods then read, so it must run
 * first; it clears Segments but not EntryAddress. GetBinArray flattens the segments into one array
 * over a chosen or computed address range, filling gaps with a pad byte, and WriteBinFile writes
 * that array to disk. Dump writes the segments as hex text instead. The file and array methods
 * catch exceptions, report them through Trace and return null, 0 or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// HEXファイルのデータセグメント
    /// </summary>
    [Serializable]
    public class HexDataSegment
    {
        /// <summary>
        /// 開始アドレス
        /// </summary>
        public UInt32 Address;
        /// <summary>
        /// データ列
        /// </summary>
        public List<byte> Data;
        /// <summary>
        /// 初期化
        /// </summary>
        public HexDataSegment()
        {
            // A new segment starts empty at address 0; ParseFile sets Address before adding any
            // bytes.
            Address = 0;
            Data = new List<byte>();
        }
    }
    /// <summary>
    /// HEXファイル（Intel仕様、Motorola仕様を受け付ける）の解析器
    /// </summary>
    [Serializable]
    public class HexParser
    {
        /// <summary>
        /// エントリーアドレス。なければ、０。（存在しないことが多々ある）
        /// </summary>
        public UInt32 EntryAddress;
        /// <summary>
        /// データセグメントのリスト
        /// </summary>
        public List<HexDataSegment> Segments;
        /// <summary>
        /// 初期化
        /// </summary>
        public HexParser()
        {
            // Segments starts empty, so calling GetBinArray before any parse returns null.
            Segments = new List<HexDataSegment>();
            EntryAddress = 0;
        }
        /// <summary>
        /// データセグメントのアドレス範囲を計算する
        /// </summary>
        /// <param name="start_addr">最小アドレス</param>
        /// <param name="end_addr">最大アドレス</param>
        private void UpdateAddressRange(out UInt32 start_addr, out UInt32 end_addr)
        {
            // flag records that the first segment has seeded both bounds. With no segments or a
            // null list the result stays at start 0xFFFFFFFF and end 0, and callers detect
            // "nothing there" by start being greater than end.
            bool flag = false;
            start_addr = 0xFFFFFFFF;
            end_addr = 0;
            try
            {
                if (Segments != null)
                {
                    foreach (HexDataSegment segment in Segments)
                    {
                        if (!flag)
                        {
                            flag = true;
                            start_addr = segment.Address;
                            // end_addr is inclusive: a segment at 0x100 with 16 bytes ends at
                            // 0x10F. Segments at 0x100 with 16 bytes and at 0x200 with 4 bytes
                            // give the range 0x100 to 0x203.
                            end_addr = (UInt32)(segment.Address + segment.Data.Count - 1);
                        }
                        if ( segment.Address < start_addr )
                        {
                            start_addr = segment.Address;
                        }
                        // uint plus int is evaluated as long in C#, so this comparison is done in
                        // 64 bits before the cast back to UInt32.
                        if ( segment.Address + segment.Data.Count - 1 > end_addr )
                        {
                            end_addr = (UInt32)(segment.Address + segment.Data.Count - 1);
                        }
                    }
                }
                else
                {
                    start_addr = 0xFFFFFFFF;
                    end_addr = 0;
                }
            }
            catch (System.Exception exc)
            {
                start_addr = 0xFFFFFFFF;
                end_addr = 0;
                Trace.WriteLine(exc.ToString());
            }
        }
        /// <summary>
        /// 全データセグメントを結合したバイナリの配列を取得する
        /// </summary>
        /// <returns>バイナリの配列</returns>
        public byte[] GetBinArray()
        {
            // Passing a start above the end asks the other overload to compute the range from the
            // segments, with gaps filled with 0x00.
            return GetBinArray(0xFFFFFFFF, 0, 0x00);
        }
        /// <summary>
        /// 全データセグメントを結合したバイナリの配列を取得する
        /// </summary>
        /// <param name="start_addr">配列の先頭アドレス</param>
        /// <param name="end_addr">配列の最後尾</param>
        /// <param name="padded">空き領域をpaddedで埋める</param>
        /// <returns>バイナリ配列</returns>
        public byte[] GetBinArray(UInt32 start_addr, UInt32 end_addr, byte padded)
        {
            byte[] bin_array = null;
            // A start greater than the end requests the automatic range. If there are no segments,
            // the computed range is still inverted and null is returned.
            if (start_addr > end_addr)
            {
                this.UpdateAddressRange(out start_addr, out end_addr);
            }
            if (start_addr <= end_addr)
            {
                try
                {
                    // The size includes both ends. The range 0x100 to 0x203 gives 0x104 = 260
                    // bytes, and in that example addresses 0x110 through 0x1FF keep the pad value.
                    bin_array = new byte[1 + end_addr - start_addr];
                    for (int i = 0; i < bin_array.Length; i++)
                    {
                        bin_array[i] = padded;
                    }
                    // Segments are copied in list order, so where two overlap, the later segment's
                    // bytes win.
                    foreach (HexDataSegment segment in Segments)
                    {
                        for (int j = 0; j < segment.Data.Count; j++)
                        {
                            // 配列の範囲外のデータは飛ばす
                            if ( (segment.Address + j < start_addr) || (segment.Address + j > end_addr) )
                            {
                                continue;
                            }
                            // The index is relative to the range start: a byte at 0x201 lands at
                            // index 0x201 - 0x100 = 0x101.
                            bin_array[segment.Address + j - start_addr] = segment.Data[j];
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    // Any failure, such as a range too large to allocate, yields null rather than
                    // a partly filled array.
                    bin_array = null;
                    Trace.WriteLine(exc.ToString());
                }
            }
            return bin_array;
        }
        /// <summary>
        /// 全データセグメントを結合したバイナリファイルを出力する
        /// </summary>
        /// <param name="file_name">出力ファイル名</param>
        /// <returns>出力バイナリのバイト数。エラーの場合は、０を返す</returns>
        public int WriteBinFile(string file_name)
        {
            int length = 0;
            try
            {
                // Uses the automatic range with zero padding. The file therefore starts at the
                // lowest segment address, and that base address is not stored in the output.
                byte[] send = this.GetBinArray();
                if (send != null)
                {
                    // FileMode.Create truncates an existing file. On any exception, including one
                    // after the file was created, the method returns 0.
                    FileStream output = new FileStream(file_name, FileMode.Create, FileAccess.ReadWrite);
                    BinaryWriter bin = new BinaryWriter(output);
                    bin.Write(send);
                    bin.Close();
                    output.Close();
                    length = send.Length;
                }
            }
            catch (System.Exception exc)
            {
                length = 0;
                Trace.WriteLine(exc.Message);
            }
            return length;
        }
        /// <summary>
        /// データセグメントをテキストダンプする
        /// </summary>
        /// <param name="file_name">ダンプするファイル名</param>
        /// <returns>true = ダンプ成功 , false = ダンプ失敗</returns>
        public bool Dump(string file_name)
        {
            bool ret = false;
            try
            {
                // top suppresses the newline before the first address line, so the dump has no
                // leading blank line; it also ends without a final newline.
                bool top = true;
                StreamWriter dump = new StreamWriter(file_name);
                foreach (HexDataSegment segment in Segments)
                {
                    for (int i = 0; i < segment.Data.Count; i++)
                    {
                        // Bytes are counted within each segment, so every segment starts a new
                        // line at its own address even if the previous line held fewer than 16
                        // bytes.
                        if (( i % 16 ) == 0)
                        {
                            if ( top != true )
                            {
                                dump.Write("\n");
                            }
                            top = false;
                            // The sum is done in 64 bits, so an address past 0xFFFFFFFF prints
                            // with more than eight digits instead of wrapping.
                            dump.Write( ((UInt64)(segment.Address) + (UInt64)i).ToString("X8"));
                            dump.Write( ":  ");
                        }
                        dump.Write(segment.Data[i].ToString("X2") + " ");
                        // An extra space follows each byte whose index within the segment is 3 mod
                        // 4, except index 15, grouping the hex bytes in fours.
                        if ( ( ( i % 4 ) == 3 ) && (i != 15 ) )
                        {
                            dump.Write( " " );
                        }
                    }
                }
                dump.Close();
                ret = true;
            }
            catch (System.Exception exc)
            {
                Trace.WriteLine(exc.ToString());
            }
            return ret;
        }
        /// <summary>
        /// HEXファイルを解析する
        /// </summary>
        /// <param name="file_name">解析するHEXファイルの名称</param>
        public bool ParseFile(string file_name)
        {
            // success stays false unless the loop ends without error and produced at least one
            // segment. An exception, such as Substring on an empty or truncated line, also leaves
            // it false.
            bool success = false;
            // limit_addr is the address the next data byte must have to extend the current
            // segment. upper_addr is the base set by Intel type 2 or 4 records, which is added to
            // each record's 16-bit offset.
            UInt32 limit_addr = 0;
            UInt32 upper_addr = 0;
            // Only Segments is cleared; EntryAddress keeps any earlier value unless this file
            // supplies one.
            Segments.Clear();
            try
            {
                using StreamReader input = new StreamReader(file_name);
                bool error = false;
                // recorded is the segment being built. It is added to Segments when an address
                // break, an end record or, for S-records, the last line closes it.
                HexDataSegment recorded = null;
                int line_no = 0;
                // The loop stops at the first error, leaving in Segments only what was completed
                // before it.
                while (!input.EndOfStream && !error)
                {
                    line_no++;
                    // １行を保存する
                    string line = input.ReadLine();

                    // 先頭に":"がついていれば、Intel HEX 仕様
                    if (line.Substring(0,1) == ":")
                    {
                        // After the colon, an Intel line holds a count byte, a 16-bit offset, a
                        // record type, count data bytes and a checksum, all as pairs of hex
                        // digits. cksum_c accumulates every byte read.
                        byte length = 0;
                        UInt16 offset = 0;
                        byte type = 0;
                        byte[] data = null;
                        byte cksum_e = 0;
                        byte cksum_c = 0;
                        if (byte.TryParse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out length))
                        {
                            cksum_c = length;
                            if (UInt16.TryParse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber, null, out offset))
                            {
                                // Adds the high and low offset bytes: (offset >> 8) + offset
                                // truncated to a byte equals high + low mod 256. For 0x1234 that
                                // adds 0x12 + 0x34 = 0x46.
                                cksum_c += (byte)((offset >> 8) + offset);
                                if (byte.TryParse(line.Substring(7, 2), System.Globalization.NumberStyles.HexNumber, null, out type))
                                {
                                    cksum_c += type;
                                    data = new byte[length];
                                    int i = 0;
                                    for (i = 0; i < length; i++)
                                    {
                                        if (byte.TryParse(line.Substring(9 + (i*2), 2), System.Globalization.NumberStyles.HexNumber, null, out data[i]))
                                        {
                                            cksum_c += data[i];
                                        }
                                        else
                                        {
                                            error = true;
                                            break;
                                        }
                                    }
                                    if (!error)
                                    {
                                        // After the loop, i equals length, so the checksum is read
                                        // from the two digits that follow the data.
                                        if (byte.TryParse(line.Substring(9 + (i * 2), 2), System.Globalization.NumberStyles.HexNumber, null, out cksum_e))
                                        {
                                            // All bytes including the checksum must sum to 0 mod
                                            // 256. For :0300300002337A1E the bytes
                                            // 03+00+30+00+02+33+7A sum to 0xE2, and 0xE2 + 0x1E =
                                            // 0x100, which truncates to 0.
                                            if ((byte)(cksum_c + cksum_e) == 0)
                                            {
                                                // A continue inside this switch moves on to the next
                                                // line of the while loop, not just out of the
                                                // switch.
                                                switch (type)
                                                {
                                                    case 0: /* データ */
                                                        // Data records with no bytes are ignored.
                                                        if (data.Length == 0)
                                                        {
                                                            continue;
                                                        }
                                                        // With no open segment, a new one starts at base
                                                        // plus offset.
                                                        if (recorded == null)
                                                        {
                                                            recorded = new HexDataSegment();
                                                            limit_addr = upper_addr + offset;
                                                            recorded.Address = limit_addr;
                                                        }
                                                        // A record that is not at the expected next address
                                                        // closes the current segment and starts a new one.
                                                        // With base 0x10000, a segment filled from offset
                                                        // 0x0000 to 0x000F expects 0x10010, so a record at
                                                        // offset 0x0100 starts a segment at 0x10100.
                                                        if (upper_addr + offset != limit_addr)
                                                        {
                                                            if (recorded != null)
                                                            {
                                                                Segments.Add(recorded);
                                                            }
                                                            recorded = new HexDataSegment();
                                                            limit_addr = upper_addr + offset;
                                                            recorded.Address = limit_addr;
                                                        }
                                                        if (recorded != null && limit_addr == upper_addr + offset)
                                                        {
                                                            foreach (byte point in data)
                                                            {
                                                                recorded.Data.Add(point);
                                                            }
                                                            // Advances the expected address by the record's byte
                                                            // count.
                                                            limit_addr += (UInt16)(data.Length);
                                                        }
                                                        else
                                                        {
                                                            Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                                            error = true;
                                                            continue;
                                                        }
                                                        break;
                                                    case 1: /* レコード終了 */
                                                        // An end record adds the open segment only if it has
                                                        // bytes. recorded is not cleared, and any further
                                                        // lines are still read.
                                                        if (recorded == null || recorded.Data.Count == 0)
                                                        {
                                                            continue;
                                                        }
                                                        Segments.Add(recorded);
                                                        break;
                                                    case 2: /* セグメントアドレス */
                                                        {
                                                            UInt32 addr = 0;
                                                            // Type 2 data is a big-endian paragraph number
                                                            // shifted left by 4: data 12 00 gives 0x1200 << 4 =
                                                            // 0x12000.
                                                            for (int k = 0; k < data.Length; k++)
                                                            {
                                                                addr += ((UInt32)data[data.Length - 1 - k]) << (4 + k * 8);
                                                            }
                                                            // If the new base equals the expected next address,
                                                            // the current segment continues across the base
                                                            // change. Otherwise the segment is closed and an
                                                            // empty one is opened at the base.
                                                            if (addr != limit_addr)
                                                            {
                                                                if (recorded != null)
                                                                {
                                                                    Segments.Add(recorded);
                                                                }
                                                                upper_addr = addr;
                                                                limit_addr = upper_addr;
                                                                recorded = new HexDataSegment();
                                                                recorded.Address = addr;
                                                                continue;
                                                            }
                                                            upper_addr = addr;
                                                        }
                                                        break;
                                                    case 4: /* リニアアドレス */
                                                        {
                                                            UInt32 addr = 0;
                                                            // Type 4 data is the upper 16 bits of a 32-bit
                                                            // address: data 00 01 gives 0x00010000.
                                                            for (int k = 0; k < data.Length; k++)
                                                            {
                                                                addr += ((UInt32)data[data.Length - 1 - k]) << ((2 + k) * 8);
                                                            }
                                                            if (addr != limit_addr)
                                                            {
                                                                if (recorded != null)
                                                                {
                                                                    Segments.Add(recorded);
                                                                }
                                                                upper_addr = addr;
                                                                limit_addr = upper_addr;
                                                                recorded = new HexDataSegment();
                                                                recorded.Address = addr;
                                                                continue;
                                                            }
                                                            upper_addr = addr;
                                                            limit_addr = upper_addr;
                                                        }
                                                        break;
                                                    case 3: /* スタートセグメントアドレス (CS:IP) */
                                                        // Type 3 carries CS then IP, combined as CS * 16 +
                                                        // IP, so CS 0x1000 and IP 0x0100 give 0x10100. Fewer
                                                        // than four data bytes throw here and end the parse
                                                        // through the catch.
                                                        EntryAddress = (UInt32)((((data[0] << 8) + data[1]) << 4) + (data[2] << 8) + data[3]);
                                                        break;
                                                    case 5: /* スタートリニアアドレス */
                                                        // Type 5 is a big-endian 32-bit address.
                                                        EntryAddress = (UInt32)((data[0] << 24) + (data[1] << 16) + (data[2] << 8) + data[3]);
                                                        break;
                                                    default:
                                                        // Any other record type stops the parse.
                                                        Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                                        error = true;
                                                        break;
                                                }
                                            }
                                            else
                                            {
                                                Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                                error = true;
                                            }
                                        }
                                        else
                                        {
                                            Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                            error = true;
                                        }
                                    }
                                    else
                                    {
                                        Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                        error = true;
                                    }
                                }
                                else
                                {
                                    Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                    error = true;
                                }
                            }
                            else
                            {
                                Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                error = true;
                            }
                        }
                        else
                        {
                            Trace.WriteLine("Parse error on line# " + line_no.ToString());
                            error = true;
                        }
                    }
                    else if (line.Substring(0, 1) == "S")
                    {   /* Motorola S */
                        // An S-record holds S, a type digit and a count byte, then count bytes
                        // covering the address, data and checksum. cksums adds the count and every
                        // byte after it.
                        byte s_type = 0;
                        byte length = 0;
                        UInt32 addr = 0;
                        byte[] data = null;
                        byte cksums = 0;
                        bool good_addr = false;

                        if (byte.TryParse(line.Substring(1, 1), System.Globalization.NumberStyles.HexNumber, null, out s_type))
                        {
                            if (byte.TryParse(line.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out length))
                            {
                                cksums = length;
                                // data therefore begins with the address, whose width depends on
                                // the type, and ends with the checksum byte.
                                data = new byte[length];
                                for (int i = 0; i < data.Length; i++)
                                {
                                    if (byte.TryParse(line.Substring(4 + (i*2), 2), System.Globalization.NumberStyles.HexNumber, null, out data[i]))
                                    {
                                        cksums += data[i];
                                    }
                                    else
                                    {
                                        Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                        error = true;
                                        break;
                                    }
                                }
                                if (!error)
                                {
                                    // The checksum is the one's complement of the other bytes, so
                                    // the count plus all bytes including the checksum total 0xFF
                                    // mod 256. For S1 04 0010 AB 40: 04+00+10+AB = 0xBF, and 0xBF
                                    // + 0x40 = 0xFF.
                                    if (cksums == 0xFF)
                                    {
                                        // S1, S2 and S3 carry data with 2-, 3- and 4-byte
                                        // big-endian addresses, and S7, S8 and S9 set the entry
                                        // address. S0 and S5 are accepted and ignored, and any
                                        // other type stops the parse.
                                        switch (s_type)
                                        {
                                            case 1: /* 16 bit addr data */
                                                good_addr = true;
                                                addr = (uint)((data[0] << 8) + data[1]);
                                                break;
                                            case 2: /* 24 bit addr data */
                                                good_addr = true;
                                                addr = (uint)((data[0] << 16) + (data[1] << 8) + data[2]);
                                                break;
                                            case 3: /* 32 bit addr data */
                                                good_addr = true;
                                                addr = (uint)((data[0] << 24) + (data[1] << 16) + (data[2] << 8) + data[3]);
                                                break;
                                            case 5: /* 16 bit record count */
                                                good_addr = false;
                                                break;
                                            case 7: /* 32 bit start addr (Entry) */
                                                good_addr = false;
                                                EntryAddress = (uint)((data[0] << 24) + (data[1] << 16) + (data[2] << 8) + data[3]);
                                                break;
                                            case 8: /* 24 bit start addr (Entry) */
                                                good_addr = false;
                                                EntryAddress = (uint)((data[0] << 16) + (data[1] << 8) + data[2]);
                                                break;
                                            case 9: /* 16 bit start addr (Entry) */
                                                good_addr = false;
                                                EntryAddress = (uint)((data[0] << 8) + data[1]);
                                                break;
                                            case 0: /* 16 bit header */
                                                good_addr = false;
                                                break;
                                            default:
                                                good_addr = false;
                                                error = true;
                                                break;
                                        }
                                        if (good_addr)
                                        {
                                            // アドレスが続いていなければ、新しいセグメントを始める
                                            if (recorded == null || addr != limit_addr)
                                            {
                                                if (recorded != null)
                                                {
                                                    Segments.Add(recorded);
                                                }
                                                recorded = new HexDataSegment();
                                                recorded.Address = addr;
                                                limit_addr = addr;
                                            }
                                            // アドレスとチェックサムの間のデータ
                                            for (int i = s_type + 1; i < data.Length - 1; i++)
                                            {
                                                recorded.Data.Add(data[i]);
                                            }
                                            // Data starts at index s_type + 1, because an Sn
                                            // address has n + 1 bytes, and stops before the
                                            // checksum, so data.Length - s_type - 2 bytes are
                                            // added. In the S1 example above, data is 00 10 AB 40:
                                            // only AB is stored, and limit_addr goes from 0x0010
                                            // to 0x0011.
                                            limit_addr += (UInt32)(data.Length - s_type - 2);
                                        }
                                        // レコード終了（S7, S8, S9 または最終行）
                                        if ((s_type >= 7 || input.EndOfStream) && recorded != null)
                                        {
                                            Segments.Add(recorded);
                                            // Clearing recorded means data after a termination
                                            // record starts a fresh segment instead of extending
                                            // the closed one.
                                            recorded = null;
                                        }
                                    }
                                    else
                                    {
                                        Trace.WriteLine("Checksum error on line # " + line_no.ToString());
                                        error = true;
                                    }
                                }
                                else
                                {
                                    Trace.WriteLine("Checksum error on line # " + line_no.ToString());
                                    error = true;
                                }
                            }
                            else
                            {
                                Trace.WriteLine("Parse error on line# " + line_no.ToString());
                                error = true;
                            }
                        }
                        else
                        {
                            Trace.WriteLine("Parse error on line# " + line_no.ToString());
                            error = true;
                        }
                    }
                    else if (line.Substring(0,1) == "\x1A" )
                    {
                        // EOF とする
                    }
                    else
                    {
                        // Any line not starting with a colon, S or the 0x1A character stops the
                        // parse; an empty line throws in Substring before reaching this point.
                        Trace.WriteLine("Parse error on line# " + line_no.ToString());
                        error = true;
                    }
                }
                input.Close();
                // A file that parses cleanly but yields no segment, for example one holding only
                // entry or header records, still reports failure.
                success = !error;
                if (!error && Segments.Count == 0)
                {
                    success = false;
                }
            }
            catch (System.Exception exc)
            {
                Trace.WriteLine(exc.ToString());
            }
            return success;
        }
    }
}
