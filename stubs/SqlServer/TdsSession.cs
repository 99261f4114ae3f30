// Stand-in for SQL Server, used for the module's backup/restore jobs.
// One client connection speaking TDS 7.4: PRELOGIN (no encryption), LOGIN7, SQL batches,
// RPC calls of sp_executesql (nvarchar/ntext parameters) and attention; results are written as TDS tokens.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class TdsSession {
    const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
    const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    const ushort SpExecuteSql = 10;

    readonly TcpClient client;
    readonly Store store;
    readonly string user, password;
    readonly int spid;
    NetworkStream stream = null!;
    int packetSize = 4096;

    public TdsSession(TcpClient client, Store store, string user, string password, int spid) {
        this.client = client;
        this.store = store;
        this.user = user;
        this.password = password;
        this.spid = spid;
    }

    public async Task RunAsync() {
        try {
            using (client) {
                stream = client.GetStream();
                bool loggedIn = false;
                while (true) {
                    // The header status may carry RESETCONNECTION (pooled connection reused): nothing to reset here.
                    (byte type, byte[] data) = await ReadMessageAsync();
                    var tokens = new Tokens();
                    if (type == PreLogin) {
                        await SendAsync(PreLoginReply());
                        continue;
                    } else if (type == Login7) {
                        loggedIn = Login(data, tokens);
                        await SendAsync(tokens.ToArray());
                        if (!loggedIn)
                            return;
                        packetSize = RequestedPacketSize(data);
                        continue;
                    } else if (!loggedIn) {
                        return;
                    } else if (type == SqlBatch) {
                        int headers = BitConverter.ToInt32(data, 0);
                        // The whole batch text is matched as one statement, whereas SQL Server
                        // accepts batches of many statements.
                        Run(tokens, Encoding.Unicode.GetString(data, headers, data.Length - headers), new Dictionary<string, string?>(), false);
                    } else if (type == Rpc) {
                        RunRpc(data, tokens);
                    } else if (type == Attention) {
                        // Each message is handled to completion before the next one is read, so an
                        // attention finds nothing running and is only acknowledged. SQL Server
                        // would cancel the running request.
                        tokens.Done(DoneToken, DoneAttn, 0, 0);
                    } else {
                        tokens.Error(8009, 16, $"The TDS message type 0x{type:X2} is not supported by this SQL Server stand-in.");
                        tokens.Done(DoneToken, DoneError, 0, 0);
                    }
                    await SendAsync(tokens.ToArray());
                }
            }
        } catch (Exception ex) when (ex is IOException or SocketException or EndOfStreamException or ObjectDisposedException) {
            // client went away
        } catch (Exception ex) {
            Console.Error.WriteLine($"connection {spid}: {ex.Message}");
        }
    }

    // Runs one statement and writes its result set (if any) and DONE tokens.
    void Run(Tokens tokens, string sql, IReadOnlyDictionary<string, string?> parameters, bool inProc) {
        try {
            if (string.IsNullOrWhiteSpace(sql)) {
                if (!inProc)
                    tokens.Done(DoneToken, 0, 0, 0);
                return;
            }
            List<string>? rows = store.Execute(sql, parameters);
            if (rows != null) {
                tokens.Columns("name");
                foreach (string row in rows)
                    tokens.Row(row);
                tokens.Done(inProc ? DoneInProcToken : DoneToken, (ushort)(DoneCount | (inProc ? DoneMore : 0)), 0xC1, rows.Count);
            } else if (!inProc) {
                tokens.Done(DoneToken, 0, 0, 0);
            }
        } catch (SqlError e) {
            tokens.Error(e.Number, e.Class, e.Message);
            tokens.Done(inProc ? DoneInProcToken : DoneToken, (ushort)(DoneError | (inProc ? DoneMore : 0)), 0, 0);
        }
    }

    // RPC: ALL_HEADERS, procedure name or id, option flags, then parameters (name, status, TYPE_INFO, value).
    void RunRpc(byte[] d, Tokens tokens) {
        int pos = BitConverter.ToInt32(d, 0);
        int nameLength = BitConverter.ToUInt16(d, pos);
        pos += 2;
        string proc;
        if (nameLength == 0xFFFF) {
            int id = BitConverter.ToUInt16(d, pos);
            pos += 2;
            proc = id == SpExecuteSql ? "sp_executesql" : $"#{id}";
        } else {
            proc = Encoding.Unicode.GetString(d, pos, nameLength * 2);
            pos += nameLength * 2;
        }
        pos += 2;
        string bare = proc.Replace("[", "").Replace("]", "");
        // Only sp_executesql is served, under either name and with or without brackets. SQL Server
        // would run any stored procedure, whether given by name or by id.
        if (!bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && !bare.Equals("sys.sp_executesql", StringComparison.OrdinalIgnoreCase)) {
            tokens.Error(2812, 16, $"Could not find stored procedure '{proc}'.");
            tokens.Done(DoneProcToken, DoneError, 0, 0);
            return;
        }
        var values = new List<(string Name, string? Value)>();
        while (pos < d.Length && d[pos] < 0xFE) {
            string name = Encoding.Unicode.GetString(d, pos + 1, d[pos] * 2);
            pos += 1 + d[pos] * 2 + 1;
            byte type = d[pos++];
            if (type == 0x63) {
                // NTEXT (long statements): 4-byte max length, collation, 4-byte length (-1 = NULL) and data
                pos += 4 + 5;
                int length = BitConverter.ToInt32(d, pos);
                pos += 4 + Math.Max(length, 0);
                values.Add((name, length < 0 ? null : Encoding.Unicode.GetString(d, pos - length, length)));
                continue;
            }
            // Besides NTEXT, only NVARCHAR and NCHAR parameters are read, whereas SQL Server
            // accepts parameters of every type.
            if (type != 0xE7 && type != 0xEF) {
                tokens.Error(8016, 16, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. "
                    + $"Parameter {values.Count + 1} (\"{name}\"): Data type 0x{type:X2} is not supported by this stand-in (use nvarchar).");
                tokens.Done(DoneProcToken, DoneError, 0, 0);
                return;
            }
            int maxLength = BitConverter.ToUInt16(d, pos);
            pos += 2 + 5;
            values.Add((name, maxLength == 0xFFFF ? ReadPlp(d, ref pos) : ReadShort(d, ref pos)));
        }
        var parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Values after the statement and its parameter declaration string become the parameters,
        // keyed by name. The declarations are never checked against them, unlike SQL Server, which
        // rejects undeclared parameters.
        foreach ((string name, string? value) in values.Skip(2))
            parameters[name] = value;
        Run(tokens, values.Count > 0 ? values[0].Value ?? "" : "", parameters, true);
        tokens.ReturnStatus(0);
        tokens.Done(DoneProcToken, tokens.HasError ? DoneError : (ushort)0, 0xE0, 0);
    }

    static string? ReadShort(byte[] d, ref int pos) {
        int length = BitConverter.ToUInt16(d, pos);
        pos += 2;
        if (length == 0xFFFF)
            return null;
        pos += length;
        return Encoding.Unicode.GetString(d, pos - length, length);
    }

    // Partially length-prefixed value: 8-byte total length, then chunks (4-byte length) up to an empty one.
    static string? ReadPlp(byte[] d, ref int pos) {
        ulong total = BitConverter.ToUInt64(d, pos);
        pos += 8;
        if (total == ulong.MaxValue)
            return null;
        var bytes = new MemoryStream();
        for (int chunk; (chunk = BitConverter.ToInt32(d, pos)) != 0; pos += chunk) {
            pos += 4;
            bytes.Write(d, pos, chunk);
        }
        pos += 4;
        return Encoding.Unicode.GetString(bytes.ToArray());
    }

    bool Login(byte[] d, Tokens tokens) {
        string loginUser = LoginString(d, 40, false);
        string loginPassword = LoginString(d, 44, true);
        if (!loginUser.Equals(user, StringComparison.OrdinalIgnoreCase) || loginPassword != password) {
            tokens.Error(18456, 14, $"Login failed for user '{loginUser}'.");
            tokens.Done(DoneToken, DoneError, 0, 0);
            return false;
        }
        // The session always starts in master and ignores the database named in LOGIN7, which SQL
        // Server would switch to.
        tokens.EnvChange(1, "master", "master");
        tokens.EnvChangeCollation();
        tokens.EnvChange(4, RequestedPacketSize(d).ToString(), packetSize.ToString());
        tokens.LoginAck();
        tokens.Done(DoneToken, 0, 0, 0);
        return true;
    }

    static int RequestedPacketSize(byte[] d) {
        int size = BitConverter.ToInt32(d, 8);
        return size == 0 ? 4096 : Math.Clamp(size, 512, 32767);
    }

    // A LOGIN7 string: offset and character count at 'at'; the password is obfuscated (nibbles swapped, XOR 0xA5).
    static string LoginString(byte[] d, int at, bool password) {
        int offset = BitConverter.ToUInt16(d, at), length = BitConverter.ToUInt16(d, at + 2) * 2;
        byte[] bytes = d.AsSpan(offset, length).ToArray();
        if (password) {
            for (int i = 0; i < bytes.Length; i++) {
                int b = bytes[i] ^ 0xA5;
                bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
        }
        return Encoding.Unicode.GetString(bytes);
    }

    // PRELOGIN answer: VERSION, ENCRYPTION = NOT_SUP (2), INSTOPT ok, THREADID (empty), MARS off.
    static byte[] PreLoginReply() {
        var options = new (byte Token, byte[] Data)[] {
            (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }),
        };
        var head = new MemoryStream();
        var body = new MemoryStream();
        int offset = options.Length * 5 + 1;
        foreach ((byte token, byte[] data) in options) {
            int at = offset + (int)body.Length;
            head.Write(new[] { token, (byte)(at >> 8), (byte)at, (byte)(data.Length >> 8), (byte)data.Length });
            body.Write(data);
        }
        head.WriteByte(0xFF);
        body.WriteTo(head);
        return head.ToArray();
    }

    async Task<(byte Type, byte[] Data)> ReadMessageAsync() {
        var header = new byte[8];
        var data = new MemoryStream();
        while (true) {
            await stream.ReadExactlyAsync(header);
            int length = header[2] << 8 | header[3];
            if (length < 8)
                throw new IOException("bad packet length");
            var body = new byte[length - 8];
            await stream.ReadExactlyAsync(body);
            data.Write(body);
            if ((header[1] & 0x01) != 0)
                return (header[0], data.ToArray());
        }
    }

    // Sends a reply message, split into packets of the negotiated size.
    async Task SendAsync(byte[] payload) {
        int max = packetSize - 8;
        byte packetId = 1;
        for (int offset = 0; ; offset += max) {
            int n = Math.Min(max, payload.Length - offset);
            bool last = offset + n >= payload.Length;
            var packet = new byte[n + 8];
            packet[0] = Reply;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[4] = (byte)(spid >> 8);
            packet[5] = (byte)spid;
            packet[6] = packetId++;
            Buffer.BlockCopy(payload, offset, packet, 8, n);
            await stream.WriteAsync(packet);
            if (last)
                return;
        }
    }
}
