// Stand-in for SQL Server: one client connection speaking TDS 7.4 (MS-TDS): PRELOGIN, LOGIN7 with
// a SQL login or integrated (SSPI) authentication, SQL batches and RPCs, each request
// handed to the T-SQL engine and its results sent back as tokens.
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsConnection
    {
        private const byte SqlBatch = 1, Rpc = 3, Reply = 4;
        private const byte Login7 = 16, Sspi = 17, PreLogin = 18;
        private const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const int SelectCommand = 0xC1;
        private static readonly byte[] Version = { 11, 0, 2100 >> 8, 2100 & 0xFF };

        private readonly SqlServerHost host;
        private readonly TcpClient client;
        private NetworkStream stream;
        private int packetSize = 4096;
        private SessionInfo session;

        public TdsConnection(SqlServerHost host, TcpClient client)
        {
            this.host = host;
            this.client = client;
        }

        private int Spid => session?.Id ?? 0;

        public void Run()
        {
            try
            {
                stream = client.GetStream();
                if (Login())
                    Serve();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException) when (!client.Connected)
            {
            }
            finally
            {
                if (session != null)
                    host.Call(() => { host.Engine.CloseSession(session); return null; });
            }
        }

        private (byte Type, byte Status, byte[] Data)? ReadMessage()
        {
            var header = new byte[8];
            var data = new MemoryStream();
            byte type = 0, status = 0;
            for (var first = true; ; first = false)
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                if (first)
                    (type, status) = (header[0], header[1]);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (stream.ReadAtLeast(body, body.Length, false) < body.Length)
                    return null;
                data.Write(body);
                if ((header[1] & 0x01) != 0)
                    return (type, status, data.ToArray());
            }
        }

        private bool Login()
        {
            var message = ReadMessage();
            if (message?.Type == PreLogin)
            {
                SendPreLoginReply();
                message = ReadMessage();
            }
            if (message?.Type != Login7)
                return false;

            var data = message.Value.Data;
            var r = new TdsReader(data);
            string Field(int at, bool password = false)
            {
                r.Position = at;
                var offset = r.UInt16();
                var bytes = data.AsSpan(offset, r.UInt16() * 2).ToArray();
                if (password)
                {
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        var b = bytes[i] ^ 0xA5;
                        bytes[i] = (byte)(b >> 4 | b << 4);
                    }
                }
                return Encoding.Unicode.GetString(bytes);
            }
            r.Position = 8;
            var requestedPacketSize = (int)r.UInt32();
            r.Position = 25;
            var integrated = (r.Byte() & 0x80) != 0;
            var hostName = Field(36);
            var user = Field(40);
            var password = Field(44, true);
            var appName = Field(48);
            var database = Field(68);
            r.Position = 78;
            var sspiOffset = r.UInt16();
            int sspiLength = r.UInt16();
            if (sspiLength == 0xFFFF)
            {
                r.Position = 90;
                sspiLength = (int)r.UInt32();
            }

            string loginName;
            if (integrated)
            {
                // Any identity that Negotiate authenticates is let in here, whereas SQL Server
                // also requires that Windows login to exist on the server and be allowed to
                // connect.
                loginName = Negotiate(data.AsSpan(sspiOffset, sspiLength).ToArray());
                if (loginName == null)
                    return SendError(new Message(18452, 1, 14,
                        "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication."));
            }
            else
            {
                loginName = user;
                var options = host.Options;
                // Only the one login from the host options is accepted, whereas SQL Server checks
                // the name and password against the logins defined on the server.
                if (options.User == null || !string.Equals(user, options.User, StringComparison.OrdinalIgnoreCase) || password != options.Password)
                    return SendError(new Message(18456, 1, 14, $"Login failed for user '{user}'."));
            }

            var refused = host.Call(() => { session = host.Engine.OpenSession(loginName, hostName, appName, database); return null; });
            if (session == null)
                return SendError((Message)refused[0]);

            var w = new TdsWriter();
            EnvChange(w, 1, session.Database, "master");
            var start = w.BeginToken(0xE3);
            w.Byte(7);
            w.Byte(TdsValues.Collation.Length);
            w.Bytes(TdsValues.Collation);
            w.Byte(0);
            w.EndToken(start);
            start = w.BeginToken(0xAD);
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            // SQL Server names itself Microsoft SQL Server in LOGINACK; this reply gives its own
            // program name and the fixed version 11.0.2100.
            w.BVarChar("SQL Server stand-in");
            w.Bytes(Version);
            w.EndToken(start);
            var newPacketSize = requestedPacketSize == 0 ? 4096 : Math.Clamp(requestedPacketSize, 512, 32767);
            EnvChange(w, 4, newPacketSize.ToString(), packetSize.ToString());
            Done(w, DoneToken, 0, 0);
            w.Send(stream, Reply, packetSize, Spid);
            packetSize = newPacketSize;
            return true;
        }

        /// <summary>
        /// SQL Server can negotiate TLS at this step; this reply always refuses encryption, so a
        /// client that requires encryption cannot connect.
        /// </summary>
        private void SendPreLoginReply()
        {
            // VERSION 11.0.2100, ENCRYPTION not supported, INSTOPT ok, MARS off.
            var options = new (byte Token, byte[] Value)[]
            {
                (0, Version.Concat(new byte[] { 0, 0 }).ToArray()),
                (1, new byte[] { 2 }),
                (2, new byte[] { 0 }),
                (4, new byte[] { 0 }),
            };
            var w = new TdsWriter();
            var offset = options.Length * 5 + 1;
            foreach (var (token, value) in options)
            {
                w.Byte(token);
                w.Byte(offset >> 8);
                w.Byte(offset);
                w.Byte(0);
                w.Byte(value.Length);
                offset += value.Length;
            }
            w.Byte(0xFF);
            foreach (var option in options)
                w.Bytes(option.Value);
            w.Send(stream, Reply, packetSize, 0);
        }

        /// <summary>Runs the SSPI exchange; returns the client's login name, or null when it fails.</summary>
        private string Negotiate(byte[] blob)
        {
            using var auth = new NegotiateAuthentication(new NegotiateAuthenticationServerOptions { Package = "Negotiate" });
            while (true)
            {
                var reply = auth.GetOutgoingBlob(blob, out var status);
                if (status == NegotiateAuthenticationStatusCode.Completed)
                    return auth.RemoteIdentity.Name;
                if (status != NegotiateAuthenticationStatusCode.ContinueNeeded)
                {
                    Console.Error.WriteLine($"Integrated authentication failed: {status}");
                    return null;
                }
                var w = new TdsWriter();
                w.Byte(0xED);
                w.UInt16(reply.Length);
                w.Bytes(reply);
                w.Send(stream, Reply, packetSize, 0);
                var message = ReadMessage();
                if (message?.Type != Sspi)
                    return null;
                blob = message.Value.Data;
            }
        }

        /// <summary>Sends error as the whole reply; returns false, for a failed login.</summary>
        private bool SendError(Message error)
        {
            var w = new TdsWriter();
            MessageToken(w, error);
            Done(w, DoneToken, DoneError, 0);
            w.Send(stream, Reply, packetSize, Spid);
            return false;
        }

        private void Serve()
        {
            while (ReadMessage() is var (type, status, data))
            {
                var w = new TdsWriter();
                if (type != SqlBatch && type != Rpc)
                    return;
                if ((status & 0x18) != 0)
                    host.Call(() => { host.Engine.ResetSession(session); return null; });
                try
                {
                    if (type == SqlBatch)
                        Batch(w, data);
                    else
                        RemoteProcedureCalls(w, data);
                }
                catch (Exception e) when (e is not IOException)
                {
                    // Every failure is reported as error 50000, class 16, with the exception text,
                    // whereas SQL Server raises its own error numbers.
                    SendError(new Message(50000, 1, 16, e.Message));
                    continue;
                }
                w.Send(stream, Reply, packetSize, Spid);
            }
        }

        private void Batch(TdsWriter w, byte[] data)
        {
            var r = new TdsReader(data);
            r.SkipAllHeaders();
            var sql = r.Unicode((data.Length - r.Position) / 2);
            var database = session.Database;
            var error = WriteItems(w, host.Call(() => host.Engine.ExecuteBatch(session, sql, Array.Empty<Parameter>())), DoneToken);
            DatabaseChange(w, database);
            Done(w, DoneToken, error ? DoneError : 0, 0);
        }

        private void RemoteProcedureCalls(TdsWriter w, byte[] data)
        {
            var r = new TdsReader(data);
            r.SkipAllHeaders();
            while (!r.End)
            {
                var nameLength = r.UInt16();
                var name = nameLength == 0xFFFF ? ProcedureById(r.UInt16()) : r.Unicode(nameLength);
                r.UInt16();
                var parameters = new List<Parameter>();
                while (!r.End && r.Byte() is var next && next != 0x80 && next != 0xFE && next != 0xFF)
                {
                    r.Position--;
                    parameters.Add(TdsValues.ReadParameter(r));
                }
                var database = session.Database;
                List<ResultItem> items;
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    var sql = parameters.Count > 0 ? parameters[0].Value as string : null;
                    var arguments = parameters.Skip(2).ToList();
                    items = host.Call(() => host.Engine.ExecuteBatch(session, sql ?? string.Empty, arguments));
                }
                else
                    items = host.Call(() => host.Engine.ExecuteProcedure(session, name, parameters));
                var error = WriteItems(w, items, DoneInProcToken);
                DatabaseChange(w, database);
                Done(w, DoneProcToken, (r.End ? 0 : DoneMore) | (error ? DoneError : 0), 0);
            }
        }

        /// <summary>
        /// Only ProcID 10 is mapped; SQL Server also accepts the other well-known ProcIDs of
        /// MS-TDS, such as sp_prepare and the cursor procedures.
        /// </summary>
        private static string ProcedureById(int id) => id == 10
            ? "sp_executesql"
            : throw new NotSupportedException($"The procedure with id {id} is not supported.");

        /// <summary>Writes the engine's results; returns whether one of them was an error.</summary>
        private static bool WriteItems(TdsWriter w, List<ResultItem> items, byte doneToken)
        {
            var error = false;
            foreach (var item in items)
            {
                switch (item)
                {
                    case ResultSet set when set.Columns.Count > 0:
                        w.Byte(0x81);
                        w.UInt16(set.Columns.Count);
                        foreach (var column in set.Columns)
                        {
                            w.UInt32(0);
                            // Every column is flagged nullable and has user type 0, unlike SQL
                            // Server, which reports each column's real nullability.
                            w.UInt16(0x0001);
                            TdsValues.WriteTypeInfo(w, column.Type);
                            var columnName = column.Name ?? string.Empty;
                            w.BVarChar(columnName.Length > 128 ? columnName.Substring(0, 128) : columnName);
                        }
                        foreach (var row in set.Rows)
                        {
                            w.Byte(0xD1);
                            for (var i = 0; i < set.Columns.Count; i++)
                                TdsValues.WriteValue(w, set.Columns[i].Type, row[i]);
                        }
                        Done(w, doneToken, DoneMore | DoneCount, set.Rows.Count, SelectCommand);
                        break;
                    case RowsAffected affected:
                        Done(w, doneToken, DoneMore | DoneCount, affected.Count);
                        break;
                    case Message message:
                        MessageToken(w, message);
                        error |= message.IsError;
                        break;
                    case ReturnStatus status:
                        w.Byte(0x79);
                        w.Int32(status.Value);
                        break;
                }
            }
            return error;
        }

        private void DatabaseChange(TdsWriter w, string before)
        {
            if (session.Database != before)
                EnvChange(w, 1, session.Database, before);
        }

        private static void EnvChange(TdsWriter w, int type, string value, string old)
        {
            var start = w.BeginToken(0xE3);
            w.Byte(type);
            w.BVarChar(value);
            w.BVarChar(old);
            w.EndToken(start);
        }

        private static void MessageToken(TdsWriter w, Message message)
        {
            var text = message.Text ?? string.Empty;
            var start = w.BeginToken(message.IsError ? 0xAA : 0xAB);
            w.Int32(message.Number);
            w.Byte(message.State);
            w.Byte(message.Class);
            w.UsVarChar(text.Length > 30000 ? text.Substring(0, 30000) : text);
            w.BVarChar(Environment.MachineName);
            w.BVarChar(string.Empty);
            // The line number is always 1 and the procedure name empty, whereas SQL Server reports
            // where in the batch or procedure the message arose.
            w.Int32(1);
            w.EndToken(start);
        }

        private static void Done(TdsWriter w, byte token, int status, long count, int command = 0)
        {
            w.Byte(token);
            w.UInt16(status);
            w.UInt16(command);
            w.Int64(count);
        }
    }
}
