/*
 * Exposes static entry points that return strings and numbers through caller-supplied
 * StringBuilder buffers, and publishes bid/ask quotes into named Windows shared-memory sections.
 * Functions holds one static MemoryMappingServer with ID "F1". CreateMemory must run for a symbol
 * before WriteToMemory, because Send ignores symbols that have no entry. Each MemFileHelper owns
 * one paging-file-backed mapping handle created in its constructor, and each write maps a view,
 * copies struct bytes into it, then unmaps it. A second helper constructor and the sAccData struct
 * carry account data into a separately named section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Renvotia.Feed.MT4.To.Dortanex.Library
{
    public class Functions
    {
        private CultureInfo culture = new CultureInfo("en-GB");

        /// <summary>
        /// Shared by all calls for the life of the process; with ID "F1", every quote section name
        /// starts with "rtDortanexF1_".
        /// </summary>
        private static MemoryMappingServer mmsrv = new MemoryMappingServer("F1");

        /// <summary>
        /// Appends local wall-clock time such as "14:05:09.123" after any text already in the
        /// caller's buffer; [In, Out] LPWStr marshaling passes a wide-character buffer in and
        /// returns it filled.
        /// </summary>
        public static void GetTimeStampFromBridge([In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strTimeStamp)
        {
            strTimeStamp.Append(DateTime.Now.ToString("HH:mm:ss.fff"));
        }

        /// <summary>
        /// Appends DateTime.Now.Ticks, a count of 100-nanosecond intervals, as a decimal string.
        /// </summary>
        public static void GetTickCountFromBridge([In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strTickCount)
        {
            strTickCount.Append(DateTime.Now.Ticks.ToString());
        }

        public static void GetVersionFromBridgeMajor([In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strVersion)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            strVersion.Append(version.Major.ToString());
        }

        public static void GetVersionFromBridgeMinor([In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strVersion)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            strVersion.Append(version.Major.ToString() + "." + version.Minor.ToString());
        }

        public static void GetVersionFromBridgeBuild([In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strVersion)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            strVersion.Append(version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString());
        }

        public static void GetVersionFromBridgeRevision([In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strVersion)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            strVersion.Append(version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString() + "." + version.Revision.ToString());
        }

        public static int AddInt(int left, int right)
        {
            return left + right;
        }

        public static double AddDouble(double left, double right)
        {
            return left + right;
        }

        public static void Test([In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strReturnValue)
        {
            strReturnValue.Append("The quick brown fox jumps over the lazy dog.");
        }

        public static void SayEcho([MarshalAs(UnmanagedType.LPWStr)] String message, [In, Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder strReturnValue)
        {
            strReturnValue.Append(message);
        }

        /// <summary>
        /// Creates or replaces the mapping for this symbol; it must run before WriteToMemory, which
        /// drops writes for unknown symbols.
        /// </summary>
        public static void CreateMemory([MarshalAs(UnmanagedType.LPWStr)] String symbol)
        {
            mmsrv.Add(symbol);
        }

        public static void WriteToMemory([MarshalAs(UnmanagedType.LPWStr)] String symbol, double bid, double ask)
        {
            // The unchecked cast keeps only the low 32 bits of Ticks, so the timestamp wraps about
            // every 429 seconds (2^32 × 100 ns), and adding 500u can wrap it as well without
            // throwing.
            mmsrv.Send(symbol, bid, ask, (uint)DateTime.Now.Ticks + 500u);
        }
    }
    internal class MemoryMappingServer
    {
        /// <summary>
        /// Maps each symbol to the helper that owns its shared-memory section.
        /// </summary>
        private Dictionary<string, MemFileHelper> list = new Dictionary<string, MemFileHelper>();
        public MemoryMappingServer(string serverID)
        {
            // A null or empty ID leaves serverID as the empty string, which gives names like
            // "rtDortanex_EURUSD".
            if (!string.IsNullOrEmpty(serverID))
            {
                this.serverID = serverID;
            }
        }

        string serverID = "";
        public void Add(string symbol)
        {
            // Indexer assignment replaces an existing entry for the same symbol instead of
            // throwing; a null symbol throws from the dictionary.
            list[symbol] = new MemFileHelper(symbol, serverID);
        }

        public void Clear()
        {
            foreach (MemFileHelper item in list.Values)
            {
                // Zeroes the quote before closing so the section reads 0/0; Write skips this if
                // the cached quote is already 0/0.
                item.Write(0, 0, 0);
                item.Close();

            }
            list.Clear();
        }

        public void Send(string symbol, double bid, double ask, uint timestamp)
        {
            MemFileHelper mem;
            // Unknown symbols are ignored without error, so a missing CreateMemory call shows only
            // as an absent update.
            if (list.TryGetValue(symbol, out mem))
                mem.Write(bid, ask, timestamp);
        }
    }
    internal class MemFileHelper
    {
        /// <summary>
        /// Passing -1 as the file handle makes CreateFileMappingW back the section with the paging
        /// file instead of a disk file.
        /// </summary>
        const int INVALID_HANDLE_VALUE = -1;
        const int PAGE_READWRITE = 0x04;
        const int SECTION_MAP_WRITE = 0x0002;
        const int SECTION_MAP_READ = 0x0004;
        const int FILE_MAP_ALL_ACCESS = 0xf001f;

        double[] tick = new double[2];
        sAccData acdat = new sAccData();	/// account data wrapper
        /// <summary>
        /// Holds the last quote written; Write compares against it to skip repeated prices.
        /// </summary>
        sQuoteData qd = new sQuoteData();		/// quote data wrapper

        const int BID = 0;
        const int ASK = 1;
        /// <summary>
        /// Size of each quote section: two 8-byte doubles, bid then ask.
        /// </summary>
        const int sizeoftick = 16;
        int handle;
        int datasize;
        int qdsize;
        string AccDataFileName = "rtDortanexF1_mtaccdt";

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]public static extern int CloseHandle(int hFile);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern int CreateFileMappingW(int hFile, int security_attributes, int protect, int size_high, int size_low, string fileName);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern unsafe byte* MapViewOfFile(int hFile, int access, int offsetHigh, int offsetLow, int size);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern unsafe int UnmapViewOfFile(byte* lp);

        public MemFileHelper(string symbol, string serverID)
        {
            if (string.IsNullOrEmpty(symbol))
                Console.WriteLine("symbol name is not specified");
            else
            {
                string fName = MemFileName(symbol, serverID);
                // CreateFileMappingW returns 0 on failure; handle then stays 0, and both Write
                // methods check handle > 0 and do nothing.
                if (0 == (handle = CreateFileMappingW(INVALID_HANDLE_VALUE, 0, PAGE_READWRITE, 0, sizeoftick, fName)))
                    Console.WriteLine("Can not create file mapping for symbol '{0}'", symbol);
                Console.WriteLine("create file " + fName + ", success, handle " + handle);
            }
        }

        public MemFileHelper()
        {
            // The section size comes from the marshaled size of sAccData, so changing its fields
            // changes the mapping size.
            datasize = Marshal.SizeOf(acdat);
            qdsize = Marshal.SizeOf(qd);
            if (0 == (handle = CreateFileMappingW(INVALID_HANDLE_VALUE, 0, PAGE_READWRITE, 0, datasize, AccDataFileName)))
                Console.WriteLine("Can not create file mapping");
            Console.WriteLine("create file " + AccDataFileName + ", success, handle " + handle);

        }


        public void Close() 
        {
            CloseHandle(handle);
        }

        string MemFileName(string symbol, string serverID)
        {
            // For symbol "EURUSD" and server "F1" this yields "rtDortanexF1_EURUSD"; another
            // process opening that name maps the same memory.
            return "rtDortanex" + serverID + "_" + symbol;
        }

        // read accountdata
        public unsafe void Read(ref sAccData acdat)
        {
            if (handle > 0)
            {
                byte* lptr = MapViewOfFile(handle, FILE_MAP_ALL_ACCESS, 0, 0, datasize);
            }
        }

        public unsafe void Write(double bid, double ask, uint timestamp)
        {
            // Skips the copy when both prices match the cached quote; because qd starts at zero, a
            // first 0/0 write is skipped too, and a timestamp change alone never triggers a write.
            if (handle > 0 && (qd.bid != bid || qd.ask != ask))
            {
                qd.bid = bid;
                qd.ask = ask;
                qd.timestamp = timestamp;

                // Copies exactly sizeoftick bytes of qd, one byte at a time, into the newly mapped
                // view; fixed pins the heap-held field so the pointer stays valid during the copy.
                byte* lptr = MapViewOfFile(handle, FILE_MAP_ALL_ACCESS, 0, 0, sizeoftick);
                fixed (sQuoteData* quote = &qd)
                {
                    byte* pqd = (byte*)quote;
                    byte* plptr = lptr;
                    for (int i = 0; i < sizeoftick; i++)
                        *plptr++ = *pqd++;
                }

                // Unmapping after each write leaves no view open between calls, while the section
                // itself lasts as long as handle stays open.
                UnmapViewOfFile(lptr);
            }
        }

        /// <summary>
        /// Copies the account struct with each byte XORed by the low 8 bits of its offset; for
        /// example, offset 3 is XORed with 3 and offset 258 with 2.
        /// </summary>
        public unsafe void Write(sAccData acdat)
        {
            if (handle > 0)
            {
                byte* lptr = MapViewOfFile(handle, FILE_MAP_ALL_ACCESS, 0, 0, datasize);
                byte* pacdat = (byte*)(&acdat);
                byte* plptr = lptr;
                for (int i = 0; i < datasize; i++)
                    *plptr++ = (byte)(*pacdat++ ^ i);
                UnmapViewOfFile(lptr);
            }
        }
    }
    /// <summary>
    /// Fixed char buffers keep the strings inline, so the struct is one contiguous block that
    /// Write(sAccData) can copy byte by byte.
    /// </summary>
    internal unsafe struct sAccData
    {
        public fixed char datapath[256];  // allocate path for data file(max_path)
        public fixed char company[128];
        public fixed char server[128];
        public fixed char accName[128];
        public fixed char login[32];
        public fixed char password[32];
        public fixed char symbol[16];
        public fixed char symfeed[16];
        public fixed char currency[4];
        public double balance, profit;
        public int accNumber, leverage, isDemo;
        public uint update;   /// time stamp of file writing
    };

    /// <summary>
    /// Field order fixes the byte layout copied into quote sections: bid at offset 0 and ask at
    /// offset 8.
    /// </summary>
    public struct sQuoteData
    {
        public double bid;
        public double ask;
        public uint timestamp;
    };
}
