// Replacement for the InSimDotNet library, which no registry serves: the InSim packets (protocol
// version 10) that the program sends and binds, laid out as on the wire. Only the fields that the
// program reads or sets are kept; the others are sent as zero and skipped when read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace InSimDotNet.Packets
{
    /// <summary>
    /// A packet that the program may send to the host.
    /// </summary>
    public interface ISendable
    {
        byte[] GetBuffer();
    }

    /// <summary>
    /// A packet or a part of one that reads or writes its fields in wire order.
    /// </summary>
    public interface IMapped
    {
        void Map(PacketCodec c);
    }

    /// <summary>
    /// Reads or writes fields in wire order (little-endian), so that each layout is written down
    /// once for both directions. Reading past the end of the data gives zeros.
    /// </summary>
    public sealed class PacketCodec
    {
        private readonly byte[] data;
        private int pos;
        public readonly bool Writing;

        /// <summary>
        /// Writes into a new buffer of the largest packet size.
        /// </summary>
        public PacketCodec()
        {
            data = new byte[1024];
            Writing = true;
        }

        public PacketCodec(byte[] packet)
        {
            data = packet;
        }

        public void Byte(ref byte v)
        {
            if (Writing) data[pos] = v;
            else v = pos < data.Length ? data[pos] : (byte)0;
            pos++;
        }

        private long Number(long v, int size)
        {
            long result = 0;
            for (int i = 0; i < size; i++)
            {
                byte b = (byte)(v >> (8 * i));
                Byte(ref b);
                result |= (long)b << (8 * i);
            }
            return result;
        }

        public void Word(ref ushort v) { v = (ushort)Number(v, 2); }
        public void Short(ref short v) { v = (short)Number(v, 2); }
        public void Int(ref int v) { v = (int)Number(v, 4); }
        public void UInt(ref uint v) { v = (uint)Number(v, 4); }

        public void Bool(ref bool v)
        {
            byte b = (byte)(v ? 1 : 0);
            Byte(ref b);
            v = b != 0;
        }

        public void Enum<T>(ref T v) where T : unmanaged, System.Enum
        {
            if (Unsafe.SizeOf<T>() == 1) Byte(ref Unsafe.As<T, byte>(ref v));
            else Word(ref Unsafe.As<T, ushort>(ref v));
        }

        public void Skip(int count)
        {
            pos += count;
        }

        /// <summary>
        /// A char array of size bytes padded with zeros; with zeroEnd the last byte stays zero.
        /// </summary>
        public void Str(ref string v, int size, bool zeroEnd = true)
        {
            if (Writing)
            {
                // Text goes to and from bytes as Latin-1 only, whereas the game marks other code
                // pages with ^ escapes that InSimDotNet converts.
                byte[] bytes = Encoding.Latin1.GetBytes(v ?? "");
                Array.Copy(bytes, 0, data, pos, Math.Min(bytes.Length, zeroEnd ? size - 1 : size));
            }
            else
            {
                int end = pos;
                while (end < Math.Min(pos + size, data.Length) && data[end] != 0) end++;
                v = end > pos ? Encoding.Latin1.GetString(data, pos, end - pos) : "";
            }
            pos += size;
        }

        /// <summary>
        /// Text that ends a packet: zero-terminated, padded to a multiple of 4, at most max bytes.
        /// </summary>
        public void Text(ref string v, int max)
        {
            int size = Writing ? (Math.Min(Encoding.Latin1.GetByteCount(v ?? ""), max - 1) + 4) & ~3 : data.Length - pos;
            Str(ref v, size);
        }

        public void Obj<T>(ref T v) where T : class, IMapped, new()
        {
            if (v == null) v = new T();
            v.Map(this);
        }

        public void List<T>(List<T> list, int count) where T : class, IMapped, new()
        {
            if (!Writing)
            {
                list.Clear();
                for (int i = 0; i < count; i++) list.Add(new T());
            }
            foreach (T item in list) item.Map(this);
        }

        /// <summary>
        /// Pads to a multiple of 4 and puts the size (total bytes / 4) in the first byte.
        /// </summary>
        public byte[] Finish()
        {
            int total = (pos + 3) & ~3;
            data[0] = (byte)(total / 4);
            return data[..total];
        }
    }

    public abstract class Packet : IMapped
    {
        /// <summary>
        /// Only these packet types are known, so any other type the host sends, such as a lap or a
        /// result, makes Parse give null where InSimDotNet would decode it.
        /// </summary>
        private static readonly Dictionary<byte, Type> types = new Dictionary<byte, Type>
        {
            [1] = typeof(IS_ISI), [2] = typeof(IS_VER), [3] = typeof(IS_TINY), [10] = typeof(IS_ISM),
            [11] = typeof(IS_MSO), [13] = typeof(IS_MST), [14] = typeof(IS_MTC), [17] = typeof(IS_RST),
            [18] = typeof(IS_NCN), [19] = typeof(IS_CNL), [20] = typeof(IS_CPR), [21] = typeof(IS_NPL),
            [22] = typeof(IS_PLP), [23] = typeof(IS_PLL), [31] = typeof(IS_TOC), [38] = typeof(IS_MCI),
            [39] = typeof(IS_MSX), [42] = typeof(IS_BFN), [43] = typeof(IS_AXI), [46] = typeof(IS_BTC),
            [47] = typeof(IS_BTT), [50] = typeof(IS_CON), [51] = typeof(IS_OBH), [54] = typeof(IS_AXM),
            [58] = typeof(IS_JRR), [59] = typeof(IS_UCO),
        };

        /// <summary>
        /// ReqI is the only header value kept; Size and Type, which InSimDotNet packets expose, are
        /// worked out in GetBuffer and Parse.
        /// </summary>
        public byte ReqI;

        /// <summary>
        /// The fields after Size, Type and ReqI.
        /// </summary>
        public abstract void Map(PacketCodec c);

        public byte[] GetBuffer()
        {
            byte size = 0, type = 0;
            foreach (KeyValuePair<byte, Type> known in types)
            {
                if (known.Value == GetType()) type = known.Key;
            }
            PacketCodec c = new PacketCodec();
            c.Byte(ref size);
            c.Byte(ref type);
            c.Byte(ref ReqI);
            Map(c);
            return c.Finish();
        }

        /// <summary>
        /// Decodes one packet; null for a type that this library does not know.
        /// </summary>
        public static Packet Parse(byte[] data)
        {
            if (!types.TryGetValue(data[1], out Type type)) return null;
            Packet packet = (Packet)Activator.CreateInstance(type);
            PacketCodec c = new PacketCodec(data);
            c.Skip(2);
            c.Byte(ref packet.ReqI);
            packet.Map(c);
            return packet;
        }

        /// <summary>
        /// Reads the bytes of one packet; null once the stream has ended.
        /// </summary>
        public static byte[] Receive(Stream stream)
        {
            int size = stream.ReadByte() * 4;
            if (size <= 0) return null;
            byte[] data = new byte[size];
            data[0] = (byte)(size / 4);
            stream.ReadExactly(data, 1, size - 1);
            return data;
        }
    }

    /// <summary>
    /// Each enum here holds only some of the library's values; a value not listed still passes
    /// through as its number.
    /// </summary>
    public enum TinyType : byte { TINY_NONE = 0, Ping = 3, TINY_REPLY = 4, Ncn = 13, Npl = 14, Res = 15, Mci = 17, Rst = 19, Slc = 26 }
    public enum HostType : byte { Guest = 0, Host = 1 }
    public enum ButtonFunction : byte { BFN_REQUEST = 3 }
    public enum ActionFlags : byte { PMO_ADD_OBJECTS = 1, PMO_DEL_OBJECTS = 2, PMO_CLEAR_ALL = 3, PMO_POSITION = 7 }
    [Flags] public enum PMOFlags : byte { PMO_MOVE_MODIFY = 2 }
    public enum JrrAction : byte { JRR_RESET = 4, JRR_RESET_NO_REPAIR = 5 }
    public enum TyreCompound : byte { TYRE_ROAD_SUPER = 4 }
    [Flags]
    public enum InSimFlags : ushort
    {
        ISF_MSO_COLS = 0x8, ISF_MCI = 0x20, ISF_CON = 0x40, ISF_OBH = 0x80, ISF_AXM_LOAD = 0x200, ISF_AXM_EDIT = 0x400
    }

    public class ObjectInfo : IMapped
    {
        public short X;
        public short Y;
        public byte Zbyte;
        public byte Flags;
        public byte Index;
        public byte Heading;

        public void Map(PacketCodec c)
        {
            c.Short(ref X); c.Short(ref Y); c.Byte(ref Zbyte); c.Byte(ref Flags); c.Byte(ref Index); c.Byte(ref Heading);
        }
    }

    public class CompCar : IMapped
    {
        public byte PLID;
        public int X;
        public int Y;
        public int Z;
        public ushort Speed;

        public void Map(PacketCodec c)
        {
            c.Skip(4); // Node, Lap
            c.Byte(ref PLID);
            c.Skip(3); // Position, Info, spare
            c.Int(ref X); c.Int(ref Y); c.Int(ref Z); c.Word(ref Speed);
            c.Skip(6); // Direction, Heading, AngVel
        }
    }

    public class CarContact : IMapped
    {
        public byte PLID;

        public void Map(PacketCodec c)
        {
            c.Byte(ref PLID);
            c.Skip(15);
        }
    }

    public class CarContOBJ : IMapped
    {
        public byte Speed;
        public byte Zbyte;
        public short X;
        public short Y;

        public void Map(PacketCodec c)
        {
            c.Skip(2); // Direction, Heading
            c.Byte(ref Speed); c.Byte(ref Zbyte); c.Short(ref X); c.Short(ref Y);
        }
    }

    /// <summary>
    /// On the wire in the order rear left, rear right, front left, front right.
    /// </summary>
    public class Tyres : IMapped
    {
        public TyreCompound RearLeft;
        public TyreCompound RearRight;
        public TyreCompound FrontLeft;
        public TyreCompound FrontRight;

        public void Map(PacketCodec c)
        {
            c.Enum(ref RearLeft); c.Enum(ref RearRight); c.Enum(ref FrontLeft); c.Enum(ref FrontRight);
        }
    }

    public class IS_ISI : Packet, ISendable
    {
        public InSimFlags Flags;
        public byte InSimVer;
        public byte Prefix;
        public ushort Interval;
        public string Admin;
        public string IName;

        public override void Map(PacketCodec c)
        {
            c.Skip(3); // Zero, UDPPort
            c.Enum(ref Flags); c.Byte(ref InSimVer); c.Byte(ref Prefix); c.Word(ref Interval);
            c.Str(ref Admin, 16); c.Str(ref IName, 16);
        }
    }

    public class IS_VER : Packet
    {
        public string Version;
        public byte InSimVer;

        public override void Map(PacketCodec c)
        {
            c.Skip(1);
            c.Str(ref Version, 8);
            c.Skip(6); // Product
            c.Byte(ref InSimVer);
            c.Skip(1);
        }
    }

    public class IS_TINY : Packet, ISendable
    {
        public TinyType SubT;

        public override void Map(PacketCodec c) { c.Enum(ref SubT); }
    }

    public class IS_ISM : Packet
    {
        public HostType Host;
        public string HName;

        public override void Map(PacketCodec c)
        {
            c.Skip(1);
            c.Enum(ref Host);
            c.Skip(3);
            c.Str(ref HName, 32);
        }
    }

    public class IS_MSO : Packet
    {
        public byte PLID;
        public string Msg;

        public override void Map(PacketCodec c)
        {
            c.Skip(2); // Zero, UCID
            c.Byte(ref PLID);
            c.Skip(2); // UserType, TextStart
            c.Text(ref Msg, 128);
        }
    }

    public class IS_MST : Packet, ISendable
    {
        public string Msg;

        public override void Map(PacketCodec c)
        {
            c.Skip(1);
            c.Str(ref Msg, 64);
        }
    }

    public class IS_MSX : Packet, ISendable
    {
        public string Msg;

        public override void Map(PacketCodec c)
        {
            c.Skip(1);
            c.Str(ref Msg, 96);
        }
    }

    public class IS_MTC : Packet, ISendable
    {
        public byte UCID;
        public string Text;

        public override void Map(PacketCodec c)
        {
            c.Skip(1); // Sound
            c.Byte(ref UCID);
            c.Skip(3); // PLID, spare
            c.Text(ref Text, 128);
        }
    }

    public class IS_RST : Packet
    {
        public string Track;

        public override void Map(PacketCodec c)
        {
            c.Skip(5); // Zero, RaceLaps, QualMins, NumP, Timing
            c.Str(ref Track, 6);
            c.Skip(14); // Weather, Wind, Flags, NumNodes, Finish, Split1-3
        }
    }

    public class IS_NCN : Packet
    {
        public byte UCID;
        public string UName;
        public string PName;
        public bool Admin;
        public byte Flags;

        public bool Remote { get { return (Flags & 4) != 0; } }

        public override void Map(PacketCodec c)
        {
            c.Byte(ref UCID); c.Str(ref UName, 24); c.Str(ref PName, 24); c.Bool(ref Admin);
            c.Skip(1); // Total
            c.Byte(ref Flags);
            c.Skip(1);
        }
    }

    public class IS_CNL : Packet
    {
        public byte UCID;

        public override void Map(PacketCodec c)
        {
            c.Byte(ref UCID);
            c.Skip(4); // Reason, Total, spare
        }
    }

    public class IS_CPR : Packet
    {
        public byte UCID;
        public string PName;
        public string Plate;

        public override void Map(PacketCodec c)
        {
            c.Byte(ref UCID); c.Str(ref PName, 24); c.Str(ref Plate, 8, false);
        }
    }

    public class IS_NPL : Packet
    {
        public byte PLID;
        public byte UCID;
        public string PName;
        public string Plate;
        public string CName;
        public Tyres Tyres;
        public byte H_Mass;
        public byte H_TRes;
        public byte NumP;
        public byte Fuel;

        public override void Map(PacketCodec c)
        {
            c.Byte(ref PLID); c.Byte(ref UCID);
            c.Skip(3); // PType, Flags
            c.Str(ref PName, 24); c.Str(ref Plate, 8, false); c.Str(ref CName, 4);
            c.Skip(16); // SName
            c.Obj(ref Tyres); c.Byte(ref H_Mass); c.Byte(ref H_TRes);
            c.Skip(7); // Model, Pass, RWAdj, FWAdj, spare, SetF
            c.Byte(ref NumP);
            c.Skip(1); // Config
            c.Byte(ref Fuel);
        }
    }

    public class IS_PLP : Packet
    {
        public byte PLID;

        public override void Map(PacketCodec c) { c.Byte(ref PLID); }
    }

    public class IS_PLL : Packet
    {
        public byte PLID;

        public override void Map(PacketCodec c) { c.Byte(ref PLID); }
    }

    public class IS_TOC : Packet
    {
        public byte PLID;
        public byte OldUCID;
        public byte NewUCID;

        public override void Map(PacketCodec c)
        {
            c.Byte(ref PLID); c.Byte(ref OldUCID); c.Byte(ref NewUCID);
            c.Skip(2);
        }
    }

    public class IS_MCI : Packet
    {
        public List<CompCar> Info = new List<CompCar>();

        public override void Map(PacketCodec c)
        {
            byte numC = (byte)Info.Count;
            c.Byte(ref numC);
            c.List(Info, numC);
        }
    }

    public class IS_BFN : Packet
    {
        public ButtonFunction SubT;
        public byte UCID;

        public override void Map(PacketCodec c)
        {
            c.Enum(ref SubT); c.Byte(ref UCID);
            c.Skip(3); // ClickID, ClickMax, Inst
        }
    }

    public class IS_AXI : Packet
    {
        public byte AXStart;
        public byte NumCP;
        public ushort NumO;
        public string LName;

        public override void Map(PacketCodec c)
        {
            c.Skip(1);
            c.Byte(ref AXStart); c.Byte(ref NumCP); c.Word(ref NumO); c.Str(ref LName, 32);
        }
    }

    public class IS_BTC : Packet
    {
        public byte ClickID;

        public override void Map(PacketCodec c)
        {
            c.Skip(1); // UCID
            c.Byte(ref ClickID);
            c.Skip(3); // Inst, CFlags, spare
        }
    }

    public class IS_BTT : Packet
    {
        public byte ClickID;
        public string Text;

        public override void Map(PacketCodec c)
        {
            c.Skip(1); // UCID
            c.Byte(ref ClickID);
            c.Skip(3); // Inst, TypeIn, spare
            c.Str(ref Text, 96);
        }
    }

    public class IS_CON : Packet
    {
        public ushort SpClose;
        public CarContact A;
        public CarContact B;

        public override void Map(PacketCodec c)
        {
            c.Skip(1);
            c.Word(ref SpClose);
            c.Skip(6); // SpW, Time
            c.Obj(ref A); c.Obj(ref B);
        }
    }

    public class IS_OBH : Packet
    {
        public byte PLID;
        public ushort SpClose;
        public CarContOBJ C;
        public byte Index;

        public override void Map(PacketCodec c)
        {
            c.Byte(ref PLID); c.Word(ref SpClose);
            c.Skip(6); // SpW, Time
            c.Obj(ref C);
            c.Skip(6); // X, Y, Zbyte, spare
            c.Byte(ref Index);
            c.Skip(1); // OBHFlags
        }
    }

    public class IS_AXM : Packet, ISendable
    {
        public byte UCID;
        public ActionFlags PMOAction;
        public PMOFlags PMOFlags;
        public List<ObjectInfo> Info = new List<ObjectInfo>();

        public byte NumO { get { return (byte)Info.Count; } }

        public IS_AXM() { }

        public IS_AXM(List<ObjectInfo> info)
        {
            Info = info;
        }

        public override void Map(PacketCodec c)
        {
            byte numO = NumO;
            c.Byte(ref numO); c.Byte(ref UCID); c.Enum(ref PMOAction); c.Enum(ref PMOFlags);
            c.Skip(1);
            c.List(Info, numO);
        }
    }

    public class IS_JRR : Packet, ISendable
    {
        public byte PLID;
        public byte UCID;
        public JrrAction JRRAction;
        public ObjectInfo StartPos = new ObjectInfo();

        public override void Map(PacketCodec c)
        {
            c.Byte(ref PLID); c.Byte(ref UCID); c.Enum(ref JRRAction);
            c.Skip(2);
            c.Obj(ref StartPos);
        }
    }

    public class IS_UCO : Packet
    {
        public byte PLID;
        public byte UCOAction;
        public uint Time;
        public CarContOBJ C;
        public ObjectInfo Info;

        public override void Map(PacketCodec c)
        {
            c.Byte(ref PLID);
            c.Skip(1);
            c.Byte(ref UCOAction);
            c.Skip(2);
            c.UInt(ref Time); c.Obj(ref C); c.Obj(ref Info);
        }
    }
}
