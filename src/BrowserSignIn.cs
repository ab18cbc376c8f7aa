using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelviRel.Windows {

/// <summary>
/// Each 32-byte random value becomes 64 lowercase hex characters, the length the callback pattern
/// requires. The buffer is reused for State because Hex has already turned the Verifier bytes into
/// a string. The challenge is the hex SHA-256 of the verifier's ASCII text. If Start fails, the
/// listener is stopped before rethrowing. Port is read only after Start, once port 0 has been
/// bound.
/// </summary>
internal sealed class BrowserSignIn : IDisposable { private static readonly Regex Callback = new Regex("^GET /telvirel-sign-in\\?code=([a-f0-9]{64})&state=([a-f0-9]{64}) HTTP/1\\.[01]$", RegexOptions.CultureInvariant); private readonly TcpListener listener; private TcpClient browser; public string Verifier { get; private set; } public string State { get; private set; } public string Challenge { get; private set; } public int Port { get; private set; } public BrowserSignIn() { using (RandomNumberGenerator entropy = RandomNumberGenerator.Create()) { byte[] random = new byte[32]; entropy.GetBytes(random); Verifier = Hex(random); entropy.GetBytes(random); State = Hex(random); } using (SHA256 hash = SHA256.Create()) Challenge = Hex(hash.ComputeHash(Encoding.ASCII.GetBytes(Verifier))); listener = new TcpListener(IPAddress.Loopback, 0); listener.Server.ExclusiveAddressUse = true; try { listener.Start(4); } catch { listener.Stop(); throw; } Port = ((IPEndPoint)listener.LocalEndpoint).Port; } private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant(); } public string WaitForCode(CancellationToken cancellation) { Stopwatch elapsed = Stopwatch.StartNew(); string host = "Host: 127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);
// Pending is polled every 90 ms on the cancellation wait handle, so cancelling stops the wait
// quickly. The five-minute limit is checked only between connections. A match needs the exact
// path, the known state, exactly one Host line, and a Host line equal to this port. The winning
// connection is stored in browser so that finally does not dispose it.
while (elapsed.Elapsed < TimeSpan.FromMinutes(5)) { cancellation.ThrowIfCancellationRequested(); if (!listener.Pending()) { cancellation.WaitHandle.WaitOne(90); continue; } TcpClient connection = listener.AcceptTcpClient(); try { string[] request = ReadHeaders(connection.GetStream(), cancellation); Match match = Callback.Match(request[0]); if (match.Success && match.Groups[2].Value == State && request.Count(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) == 1 && request.Any(line => line.Trim().Equals(host, StringComparison.OrdinalIgnoreCase))) { browser = connection; return match.Groups[1].Value; }
// Any other request gets this page and is then disposed in finally. An IOException, such as a read
// timeout, skips the connection and the loop continues.
Respond(connection, "404 Not Found", "Эту страницу открывает приложение telvirel во время входа.");

} catch (IOException) { } finally { if (!ReferenceEquals(connection, browser)) connection.Dispose(); } } throw new TimeoutException("Время входа истекло. Попробуй снова."); }

/// <summary>
/// The whole read shares a 3000 ms budget, so ReadTimeout is set to what is left (after 1200 ms,
/// 1800 ms remain). If the buffer fills, time runs out or the peer closes before a blank line
/// arrives, the method returns one empty line, which fails the pattern and gets a 404.
/// </summary>
private static string[] ReadHeaders(NetworkStream stream, CancellationToken cancellation) { Stopwatch timer = Stopwatch.StartNew(); byte[] headers = new byte[8192]; int used = 0; while (used < headers.Length) { cancellation.ThrowIfCancellationRequested(); int remaining = 3000 - (int)timer.ElapsedMilliseconds; if (remaining <= 0) break; stream.ReadTimeout = remaining; int bytes = stream.Read(headers, used, headers.Length - used); if (bytes == 0) break; used += bytes; string text = Encoding.ASCII.GetString(headers, 0, used); int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal); if (end >= 0) return text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None); } return new[] { string.Empty }; }

/// <summary>
/// Does nothing once the connection has been answered, because finally always disposes it and
/// clears the field.
/// </summary>
public void Complete(bool success) { if (browser == null) return; try { Respond(browser, success ? "200 OK" : "400 Bad Request", success ? "Вход выполнен. Вернись в telvirel. Эту вкладку можно закрыть." : "Вход прерван. Повтори его в приложении telvirel."); } catch (IOException) { } finally { browser.Dispose(); browser = null; } }

/// <summary>
/// Content-Length counts UTF-8 bytes, so the two-byte Cyrillic letters are counted correctly. A
/// write that takes longer than 1500 ms throws IOException, and both callers catch it.
/// </summary>
private static void Respond(TcpClient connection, string status, string message) { string page = "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>telvirel</title><body style=\"margin:10vh auto;padding:24px;max-width:520px;background:#10121f;color:#f2edff;font:18px system-ui\"><h1>telvirel</h1><p>" + message + "</p></body></html>"; byte[] body = Encoding.UTF8.GetBytes(page); byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'\r\nConnection: close\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n"); NetworkStream stream = connection.GetStream(); stream.WriteTimeout = 1500; stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length); }

/// <summary>
/// Stops listening first, then answers any connection still held with the failure page.
/// </summary>
public void Dispose() { listener.Stop(); Complete(false); }

}

}
