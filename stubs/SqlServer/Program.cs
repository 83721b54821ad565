// Stand-in for Microsoft SQL Server, for tests and the example only: a TDS 7.4 listener on 127.0.0.1
// that answers Mono's SqlClient (no TLS, any SQL login) and hands every batch and RPC to Engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Accepts TCP connections on the loopback address and serves each on its own background thread.
/// Receive reassembles the TDS packets of one message, the whole reply is built in a Tds buffer,
/// and Send splits that reply into packets again. Pre-login and login get fixed answers. Batches
/// and RPC calls go to the single static Engine, so every connection shares one database.
/// </summary>
static class Program
{
	static Engine engine = new Engine();

	static int Main(string[] args)
	{
		int port = 1433;
		for (int i = 0; i + 1 < args.Length; i++)
		{
			if (args[i] == "--port") port = int.Parse(args[i + 1]);
			if (args[i] == "--init")
			{
				foreach (string batch in System.Text.RegularExpressions.Regex.Split(File.ReadAllText(args[i + 1]), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
				{
					try { engine.Batch(batch, new Dictionary<string, object>(), new Tds(), Tds.DONE); }
					catch (Exception e) { Console.Error.WriteLine(args[i + 1] + ": " + e.Message); return 1; }
				}
			}
		}
		TcpListener listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => Serve(client)) { IsBackground = true }.Start();
		}
	}

	static void Serve(TcpClient client)
	{
		using (client)
		using (NetworkStream s = client.GetStream())
		{
			try
			{
				byte type;
				byte[] msg;
				while ((msg = Receive(s, out type)) != null)
				{
					Tds o = new Tds();
					switch (type)
					{
						case 0x12: PreLogin(o); break;
						// Any login is accepted without reading the credentials in the message,
						// and the database is always reported as master; SQL Server checks the
						// credentials.
						case 0x10: Login(o); break;
						case 0x06: o.Done(Tds.DONE, 0x20, 0); break;
						case 0x01:
						case 0x03:
							lock (engine) Request(type, msg, o);
							break;
						default: o.Done(Tds.DONE, 0, 0); break;
					}
					Send(s, o.M.ToArray());
				}
			}
			catch (IOException) { }
		}
	}

	static void Request(byte type, byte[] msg, Tds o)
	{
		BinaryReader r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
		r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
		try
		{
			if (type == 0x01)
			{
				engine.Batch(Encoding.Unicode.GetString(msg, (int)r.BaseStream.Position, msg.Length - (int)r.BaseStream.Position), new Dictionary<string, object>(), o, Tds.DONE);
				o.Done(Tds.DONE, 0, 0);
				return;
			}
			int nameLength = r.ReadUInt16();
			// Of the numbered procedure ids, only sp_executesql (10) is understood here; any other
			// id becomes a name that no procedure has.
			string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
			r.ReadUInt16();
			List<Param> ps = new List<Param>();
			while (r.BaseStream.Position < msg.Length)
			{
				Param p = new Param();
				p.Name = new string(r.ReadChars(r.ReadByte()));
				p.Output = (r.ReadByte() & 1) != 0;
				p.Type = TdsType.Read(r);
				p.Value = p.Type.ReadValue(r);
				ps.Add(p);
			}
			Dictionary<string, object> vars = new Dictionary<string, object>();
			foreach (Param p in ps) if (p.Name.Length > 0) vars[p.Name.ToLowerInvariant()] = p.Value;
			if (proc == "sp_executesql")
			{
				engine.Batch((string)ps[0].Value, vars, o, Tds.DONEINPROC);
			}
			else
			{
				vars = engine.Call(proc, vars, o);
			}
			// The return status is always 0, where SQL Server sends the procedure's RETURN value.
			o.U8(0x79).U32(0); // RETURNSTATUS
			for (int i = 0; i < ps.Count; i++)
			{
				if (!ps[i].Output) continue;
				object v;
				vars.TryGetValue(ps[i].Name.ToLowerInvariant(), out v);
				o.U8(0xAC).U16(i).BVar(ps[i].Name).U8(1).U32(0).U16(1);
				ps[i].Type.WriteInfo(o);
				ps[i].Type.WriteValue(o, v);
			}
			o.Done(Tds.DONEPROC, 0, 0);
		}
		catch (Exception e)
		{
			// Every failure is reported as error 50000 with severity 16, rather than SQL Server's
			// own error number for the fault.
			o.Error(e.Message);
			o.Done(type == 0x01 ? Tds.DONE : Tds.DONEPROC, 2, 0);
		}
	}

	class Param
	{
		public string Name;
		public bool Output;
		public TdsType Type;
		public object Value;
	}

	static void PreLogin(Tds o)
	{
		// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; offsets and lengths big-endian
		int[] lengths = { 6, 1, 1, 0, 1 };
		int offset = lengths.Length * 5 + 1;
		for (int i = 0; i < lengths.Length; i++)
		{
			o.U8(i).U8(offset >> 8).U8(offset).U8(0).U8(lengths[i]);
			offset += lengths[i];
		}
		o.U8(0xFF);
		o.Bytes(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }).U8(2).U8(0).U8(0);
	}

	static void Login(Tds o)
	{
		o.EnvChange(1, "master");
		o.U8(0xE3).U16(8).U8(7).U8(5).Bytes(Tds.Collation).U8(0);
		Tds ack = new Tds();
		ack.U8(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BVar("Microsoft SQL Server").Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
		o.U8(0xAD).U16((int)ack.M.Length).Bytes(ack.M.ToArray());
		o.Done(Tds.DONE, 0, 0);
	}

	static byte[] Receive(Stream s, out byte type)
	{
		MemoryStream m = new MemoryStream();
		byte[] header = new byte[8];
		type = 0;
		do
		{
			if (!Fill(s, header)) return null;
			type = header[0];
			byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
			if (!Fill(s, data)) return null;
			m.Write(data, 0, data.Length);
		} while ((header[1] & 1) == 0);
		return m.ToArray();
	}

	static bool Fill(Stream s, byte[] buffer)
	{
		for (int n = 0, k; n < buffer.Length; n += k)
		{
			if ((k = s.Read(buffer, n, buffer.Length - n)) == 0) return false;
		}
		return true;
	}

	static void Send(Stream s, byte[] data)
	{
		int packet = 1;
		for (int at = 0; at < data.Length || at == 0; packet++)
		{
			int n = Math.Min(4088, data.Length - at);
			bool last = at + n >= data.Length;
			s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)packet, 0 }, 0, 8);
			s.Write(data, at, n);
			at += n;
			if (last) break;
		}
	}
}

/// <summary>A TDS token stream being written (little-endian).</summary>
class Tds
{
	public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
	public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	public MemoryStream M = new MemoryStream();

	public Tds U8(int v) { M.WriteByte((byte)v); return this; }
	public Tds U16(int v) { return U8(v).U8(v >> 8); }
	public Tds U32(long v) { return U16((int)(v & 0xFFFF)).U16((int)((v >> 16) & 0xFFFF)); }
	public Tds U64(long v) { return U32(v & 0xFFFFFFFF).U32((v >> 32) & 0xFFFFFFFF); }
	public Tds Bytes(byte[] b) { M.Write(b, 0, b.Length); return this; }
	public Tds BVar(string s) { return U8(s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }

	public void Done(byte token, int status, long count)
	{
		U8(token).U16(status).U16(0).U64(count);
	}

	public void EnvChange(int type, string value)
	{
		U8(0xE3).U16(3 + 4 * value.Length).U8(type).BVar(value).BVar(value);
	}

	public void Error(string message)
	{
		Tds e = new Tds();
		e.U32(50000).U8(1).U8(16).U16(message.Length).Bytes(Encoding.Unicode.GetBytes(message)).BVar("").BVar("").U32(1);
		U8(0xAA).U16((int)e.M.Length).Bytes(e.M.ToArray());
	}
}

/// <summary>The TYPE_INFO of a column or parameter: INTN, BITN and (N)VARCHAR.</summary>
class TdsType
{
	public byte Code;
	public int Length;

	public static readonly TdsType Int = new TdsType { Code = 0x26, Length = 4 };
	public static readonly TdsType TinyInt = new TdsType { Code = 0x26, Length = 1 };
	public static readonly TdsType Bit = new TdsType { Code = 0x68, Length = 1 };
	public static readonly TdsType NVarChar = new TdsType { Code = 0xE7, Length = 8000 };

	bool Text { get { return Code == 0xE7 || Code == 0xA7 || Code == 0xEF || Code == 0xAF; } }

	Encoding Charset { get { return Code == 0xE7 || Code == 0xEF ? Encoding.Unicode : Encoding.Latin1; } }

	public static TdsType Read(BinaryReader r)
	{
		TdsType t = new TdsType { Code = r.ReadByte() };
		if (t.Code == 0x26 || t.Code == 0x68) t.Length = r.ReadByte();
		else if (t.Text)
		{
			t.Length = r.ReadUInt16();
			r.ReadBytes(5);
		}
		else throw new NotSupportedException("TDS type 0x" + t.Code.ToString("X2") + " is not supported by the stand-in");
		return t;
	}

	public object ReadValue(BinaryReader r)
	{
		if (!Text)
		{
			int n = r.ReadByte();
			if (n == 0) return null;
			long v = 0;
			for (int i = 0; i < n; i++) v |= (long)r.ReadByte() << (8 * i);
			if (n == 4) v = (int)v;
			return Code == 0x68 ? (object)(v != 0) : v;
		}
		byte[] bytes;
		if (Length == 0xFFFF)
		{
			if (r.ReadUInt64() == ulong.MaxValue) return null;
			MemoryStream m = new MemoryStream();
			for (uint n; (n = r.ReadUInt32()) != 0;) m.Write(r.ReadBytes((int)n), 0, (int)n);
			bytes = m.ToArray();
		}
		else
		{
			int n = r.ReadUInt16();
			if (n == 0xFFFF) return null;
			bytes = r.ReadBytes(n);
		}
		return Charset.GetString(bytes);
	}

	public void WriteInfo(Tds o)
	{
		o.U8(Code);
		if (Text) o.U16(Length).Bytes(Tds.Collation);
		else o.U8(Length);
	}

	public void WriteValue(Tds o, object v)
	{
		if (!Text)
		{
			if (v == null) { o.U8(0); return; }
			long n = v is string ? long.Parse((string)v) : Convert.ToInt64(v);
			if (Code == 0x68) n = n != 0 ? 1 : 0;
			o.U8(Length);
			for (int i = 0; i < Length; i++) o.U8((int)(n >> (8 * i)));
			return;
		}
		byte[] bytes = v == null ? null : Charset.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
		if (Length == 0xFFFF)
		{
			if (bytes == null) { o.U64(-1); return; }
			o.U64(bytes.Length);
			if (bytes.Length > 0) o.U32(bytes.Length).Bytes(bytes);
			o.U32(0);
		}
		else if (bytes == null) o.U16(0xFFFF);
		else o.U16(bytes.Length).Bytes(bytes);
	}
}
