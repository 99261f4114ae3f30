// Stand-in for SQL Server, used for the module's backup/restore jobs.
// Builds the token stream of a TDS 7.4 reply (little-endian, UTF-16 strings).
using System.Text;

namespace SqlServerStandIn;

public sealed class Tokens {
    // Collation SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, flags, sort id 52.
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const string ServerName = "SqlServerStandIn";

    readonly MemoryStream ms = new();
    readonly BinaryWriter w;

    public Tokens() {
        w = new BinaryWriter(ms);
    }

    public bool HasError { get; private set; }

    public byte[] ToArray() => ms.ToArray();

    public void EnvChange(byte type, string newValue, string oldValue) {
        Sized(0xE3, () => {
            w.Write(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        });
    }

    public void EnvChangeCollation() {
        Sized(0xE3, () => {
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
        });
    }

    // LOGINACK: interface T-SQL, TDS 7.4, program name and version 15.0.2000.
    public void LoginAck() {
        Sized(0xAD, () => {
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar("Microsoft SQL Server");
            // These version bytes are fixed and do not depend on the request, while SQL Server
            // sends the version of the build that is running.
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        });
    }

    public void Error(int number, byte severity, string message) {
        HasError = true;
        // The state byte and the closing line number are always 1 and the procedure name is always
        // empty, while SQL Server sends the actual state, procedure and line of the failing
        // statement.
        Sized(0xAA, () => {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(ServerName);
            BVarChar("");
            w.Write(1);
        });
    }

    // COLMETADATA with one NVARCHAR(128) column.
    public void Columns(string name) {
        w.Write((byte)0x81);
        w.Write((ushort)1);
        w.Write(0);
        w.Write((ushort)0);
        w.Write((byte)0xE7);
        w.Write((ushort)256);
        w.Write(Collation);
        BVarChar(name);
    }

    public void Row(string value) {
        byte[] bytes = Encoding.Unicode.GetBytes(value);
        w.Write((byte)0xD1);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    public void ReturnStatus(int value) {
        w.Write((byte)0x79);
        w.Write(value);
    }

    public void Done(byte token, ushort status, ushort command, long rows) {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
    }

    void BVarChar(string s) {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    // Token with a 2-byte length in front of its body.
    void Sized(byte token, Action body) {
        w.Write(token);
        long at = ms.Position;
        w.Write((ushort)0);
        body();
        long end = ms.Position;
        ms.Position = at;
        w.Write((ushort)(end - at - 2));
        ms.Position = end;
    }
}
