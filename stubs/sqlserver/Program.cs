// Stand-in for Microsoft SQL Server: listens on 127.0.0.1:1433 and speaks the part of TDS that SqlClient
// sends for TestConsole, handing the SQL to SQLite. The sign-in's SSPI token is accepted unchecked.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer {
    class Program {
        private static SqliteConnection _database;
        private static long _transaction;

        /// <summary>
        /// Loads the script named on the command line into a fresh in-memory database, then serves one
        /// client at a time.
        /// </summary>
        static void Main(string[] args) {
            _database=new SqliteConnection("Data Source=:memory:");
            _database.Open();
            new SqliteCommand(File.ReadAllText(args[0]), _database).ExecuteNonQuery();
            var listener=new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true) {
                using (TcpClient client=listener.AcceptTcpClient())
                    Serve(client.GetStream());
            }
        }

        static void Serve(Stream stream) {
            byte type;
            byte[] message;
            while ((message=Receive(stream, out type))!=null) {
                var reply=new MemoryStream();
                var writer=new BinaryWriter(reply);
                try {
                    switch (type) {
                    case 18:
                        // PRELOGIN: VERSION, and ENCRYPTION 2 (not supported), so nothing is encrypted.
                        writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        break;
                    case 16:
                        LogIn(writer, message);
                        break;
                    case 1:
                        int headers=BitConverter.ToInt32(message, 0);
                        Batch(writer, Encoding.Unicode.GetString(message, headers, message.Length-headers));
                        break;
                    case 14:
                        TransactionRequest(writer, BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0)));
                        break;
                    default:
                        throw new NotSupportedException("TDS message type "+type);
                    }
                }
                catch (Exception e) {
                    // Any failure goes back as error number 50000, state 1, class 16 with the
                    // exception's message, unlike SQL Server, which reports each error under its
                    // own number.
                    reply.SetLength(0);
                    Token(writer, 0xAA, token => {
                        token.Write(50000);
                        token.Write((byte)1);
                        token.Write((byte)16);
                        token.Write((ushort)e.Message.Length);
                        token.Write(Encoding.Unicode.GetBytes(e.Message));
                        VarChar(token, "sqlserver");
                        VarChar(token, "");
                        token.Write(1);
                    });
                    Done(writer, 2, 0);
                }
                Send(stream, reply.ToArray());
            }
        }

        /// <summary>
        /// Reads the packets of one message; null when the client has gone.
        /// </summary>
        static byte[] Receive(Stream stream, out byte type) {
            var message=new MemoryStream();
            var header=new byte[8];
            type=0;
            do {
                if (!Fill(stream, header))
                    return null;
                type=header[0];
                var data=new byte[(header[2]<<8|header[3])-8];
                if (!Fill(stream, data))
                    return null;
                message.Write(data, 0, data.Length);
            } while ((header[1]&1)==0);
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer) {
            for (int done=0, read; done<buffer.Length; done+=read) {
                if ((read=stream.Read(buffer, done, buffer.Length-done))==0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a reply as one tabular result packet with its end-of-message bit.
        /// </summary>
        static void Send(Stream stream, byte[] data) {
            int length=data.Length+8;
            // However long, a reply goes as a single packet numbered 1 with session 0, whereas SQL
            // Server splits replies at the negotiated packet size.
            stream.Write(new byte[] { 4, 1, (byte)(length>>8), (byte)length, 0, 0, 1, 0 }, 0, 8);
            stream.Write(data, 0, data.Length);
        }

        static void LogIn(BinaryWriter writer, byte[] login) {
            string database=Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2*BitConverter.ToUInt16(login, 70));
            // Sign-in announces only the database, taken unchecked from the login record; SQL
            // Server also sends language, collation and packet-size changes and refuses a database
            // it does not have.
            EnvChange(writer, 1, Encoding.Unicode.GetBytes(database), new byte[0], true);
            Token(writer, 0xAD, token => {
                token.Write((byte)1);
                token.Write(new byte[] { 0x74, 0, 0, 4 });
                VarChar(token, "sqlserver");
                token.Write(new byte[] { 16, 0, 0, 0 });
            });
            Done(writer, 0, 0);
        }

        /// <summary>
        /// Runs a batch on SQLite, giving T-SQL's DELETE without FROM its FROM; integer columns only.
        /// </summary>
        static void Batch(BinaryWriter writer, string sql) {
            sql=Regex.Replace(sql, @"^(\s*DELETE\s+)(?!FROM\s)", "$1FROM ", RegexOptions.IgnoreCase);
            using (var command=new SqliteCommand(sql, _database))
            using (SqliteDataReader reader=command.ExecuteReader()) {
                if (reader.FieldCount==0) {
                    Done(writer, 0x10, reader.RecordsAffected);
                    return;
                }
                writer.Write((byte)0x81);
                writer.Write((ushort)reader.FieldCount);
                for (int i=0; i<reader.FieldCount; i++) {
                    writer.Write(0);
                    writer.Write((ushort)0);
                    // Every column is described as an 8-byte integer and read with GetInt64
                    // whatever SQLite holds, whereas SQL Server describes each column by its real
                    // type.
                    writer.Write((byte)0x7F);
                    VarChar(writer, reader.GetName(i));
                }
                long rows=0;
                for (; reader.Read(); rows++) {
                    writer.Write((byte)0xD1);
                    for (int i=0; i<reader.FieldCount; i++)
                        writer.Write(reader.GetInt64(i));
                }
                Done(writer, 0x10, rows);
            }
        }

        /// <summary>
        /// Begin, commit and rollback of a System.Transactions transaction, each answered with the
        /// ENVCHANGE that names its descriptor.
        /// </summary>
        static void TransactionRequest(BinaryWriter writer, int request) {
            int index=Array.IndexOf(new[] { 5, 7, 8 }, request);
            if (index<0)
                throw new NotSupportedException("Transaction manager request "+request);
            new SqliteCommand(new[] { "BEGIN", "COMMIT", "ROLLBACK" }[index], _database).ExecuteNonQuery();
            byte[] descriptor=BitConverter.GetBytes(index==0 ? ++_transaction : _transaction);
            EnvChange(writer, (byte)(8+index), index==0 ? descriptor : new byte[0], index==0 ? new byte[0] : descriptor, false);
            Done(writer, 0, 0);
        }

        /// <summary>
        /// An ENVCHANGE token; text values are counted in characters, binary ones in bytes.
        /// </summary>
        static void EnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue, bool text) {
            Token(writer, 0xE3, token => {
                token.Write(type);
                token.Write((byte)(text ? newValue.Length/2 : newValue.Length));
                token.Write(newValue);
                token.Write((byte)(text ? oldValue.Length/2 : oldValue.Length));
                token.Write(oldValue);
            });
        }

        static void Token(BinaryWriter writer, byte type, Action<BinaryWriter> write) {
            var body=new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(type);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        static void VarChar(BinaryWriter writer, string text) {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter writer, ushort status, long rows) {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }
    }
}
