/*
 * Runs a local SOCKS5 proxy that accepts only unauthenticated CONNECT requests and opens each
 * outbound TCP connection from a chosen adapter IP address. Main parses the adapter address into a
 * static field, listens on loopback, prints the bound port and hands each accepted client to a
 * pool task. Each handler reads the greeting and request with ReadExactAsync, resolves the target
 * if needed, and connects from the adapter address. It then relays bytes both ways with two
 * CopyStreamAsync loops until both directions end.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BlastAdapterBridge
{
    class Program
    {
        /// <summary>
        /// Set once in Main before the first accept, then read by every handler as the local
        /// address of its outbound socket.
        /// </summary>
        static IPAddress s_bindIp;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: socks5-adapter-bridge.exe <adapter_ip> [listen_port]");
                return;
            }

            s_bindIp = IPAddress.Parse(args[0]);
            // Port 0 lets the operating system pick a free port, which is why the actual port is
            // read back after Start.
            int port = args.Length > 1 ? int.Parse(args[1]) : 0;

            // Binding to loopback means only processes on this machine can reach the proxy.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();

            int actualPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The flush pushes the READY line out at once, so whatever reads standard output
            // learns the port before any client connects.
            Console.WriteLine("READY:" + actualPort);
            Console.Out.Flush();

            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    // The task is not awaited, so the loop goes straight back to accepting and
                    // clients are served concurrently.
                    Task.Run(() => HandleClientAsync(client));
                }
            }
            catch { }
        }

        static async Task HandleClientAsync(TcpClient client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            TcpClient remote = null;
            try
            {
                // SOCKS5 greeting: [VER=5, NMETHODS, METHODS...]
                var buf = new byte[257];
                int n = await ReadExactAsync(stream, buf, 2);
                if (n < 2 || buf[0] != 5) return;

                // The buffer holds 257 bytes, so even 255 methods, or later a 255-byte domain plus
                // two port bytes, fit without growing it.
                int nMethods = buf[1];
                await ReadExactAsync(stream, buf, nMethods);
                // Reply: no auth required [VER=5, METHOD=0]
                await stream.WriteAsync(new byte[] { 5, 0 }, 0, 2);

                // SOCKS5 request: [VER=5, CMD=1(CONNECT), RSV=0, ATYP, ...]
                n = await ReadExactAsync(stream, buf, 4);
                // Any command other than CONNECT (1) gets reply code 7, command not supported.
                if (n < 4 || buf[0] != 5 || buf[1] != 1)
                {
                    // Only support CONNECT
                    await stream.WriteAsync(new byte[] { 5, 7, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    return;
                }

                byte atyp = buf[3];
                string host = null;
                IPAddress ip = null;
                int port = 0;

                if (atyp == 1) // IPv4
                {
                    await ReadExactAsync(stream, buf, 6);
                    var addr = new byte[4];
                    Array.Copy(buf, 0, addr, 0, 4);
                    ip = new IPAddress(addr);
                    // The port arrives big-endian: bytes 0x1F, 0x90 give (31 << 8) | 144 = 8080.
                    port = (buf[4] << 8) | buf[5];
                }
                else if (atyp == 3) // Domain name
                {
                    await ReadExactAsync(stream, buf, 1);
                    int domainLen = buf[0];
                    await ReadExactAsync(stream, buf, domainLen + 2);
                    // The first byte read into buf was the length, so buf is reused from offset 0
                    // for the name and the two port bytes after it.
                    host = Encoding.ASCII.GetString(buf, 0, domainLen);
                    port = (buf[domainLen] << 8) | buf[domainLen + 1];
                }
                else
                {
                    // Any other address type, IPv6 (4) included, is answered with code 8, address
                    // type not supported.
                    await stream.WriteAsync(new byte[] { 5, 8, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    return;
                }

                // Resolve host if domain name
                if (ip == null && host != null)
                {
                    // A name that fails to resolve gets the same reply as one with no address.
                    IPAddress[] addrs;
                    try { addrs = await Dns.GetHostAddressesAsync(host); }
                    catch (SocketException) { addrs = new IPAddress[0]; }
                    // Prefer IPv4
                    foreach (var addr in addrs)
                    {
                        if (addr.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = addr;
                            break;
                        }
                    }
                    // With no IPv4 address in the result, the first address of any family is used.
                    if (ip == null && addrs.Length > 0) ip = addrs[0];
                }

                if (ip == null)
                {
                    // Code 4 means host unreachable.
                    await stream.WriteAsync(new byte[] { 5, 4, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    return;
                }

                // Connect via the adapter IP
                // A failure to bind or connect is answered with REP=5 (connection refused) or REP=1
                // (general failure).
                try
                {
                    // Binding the local endpoint fixes the source address of the connection to the
                    // adapter IP, with the OS choosing the source port.
                    remote = new TcpClient(new IPEndPoint(s_bindIp, 0));
                    remote.NoDelay = true;
                    await remote.ConnectAsync(ip, port);
                }
                catch (Exception e)
                {
                    // For example, a SocketException with ConnectionRefused yields reply 5; a
                    // timeout or any other exception yields 1.
                    bool refused = (e as SocketException)?.SocketErrorCode == SocketError.ConnectionRefused;
                    byte rep = (byte)(refused ? 5 : 1);
                    await stream.WriteAsync(new byte[] { 5, rep, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    return;
                }

                // Send success reply
                var reply = new byte[10];
                // BND.ADDR and BND.PORT are left as zeros rather than the real local endpoint.
                reply[0] = 5; reply[3] = 1; // IPv4
                await stream.WriteAsync(reply, 0, reply.Length);

                // Relay data bidirectionally
                var remoteStream = remote.GetStream();
                // Both copies are started before either is awaited, so data flows in both
                // directions at once.
                var t1 = CopyStreamAsync(stream, remoteStream);
                var t2 = CopyStreamAsync(remoteStream, stream);
                // Each copy passes the end of its source on as a half-close, and the session lasts
                // until both have ended; a failure in either ends it at once, and the finally block
                // then closes both sockets, which stops the other copy.
                await await Task.WhenAny(t1, t2);
                await Task.WhenAll(t1, t2);
            }
            catch { }
            finally
            {
                // Each close sits in its own try so a failure closing the client does not stop the
                // remote socket being closed.
                try { client.Close(); } catch { }
                if (remote != null)
                {
                    try { remote.Close(); } catch { }
                }
            }
        }

        static async Task CopyStreamAsync(Stream src, Stream dst)
        {
            // A 64 KiB buffer per direction; each read forwards only the n bytes actually
            // received.
            var buf = new byte[65536];
            while (true)
            {
                int n = await src.ReadAsync(buf, 0, buf.Length);
                if (n <= 0) break;
                await dst.WriteAsync(buf, 0, n);
            }
            ((NetworkStream)dst).Socket.Shutdown(SocketShutdown.Send);
        }

        /// <summary>
        /// Loops because one ReadAsync may return fewer bytes than asked; a result below count
        /// means the stream ended first.
        /// </summary>
        static async Task<int> ReadExactAsync(Stream s, byte[] buf, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = await s.ReadAsync(buf, total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }
    }
}
