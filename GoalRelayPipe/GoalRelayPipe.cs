/*
 * Relays newline-delimited JSON between standard input/output and clients of a Windows named pipe
 * that only the current user can open. Run reads a start line naming the pipe, creates the first
 * pipe instance and starts Accept. Accept waits for each client, replaces the listening instance
 * and starts a Read loop that forwards each received line as a data event. Send and close commands
 * from stdin are applied to clients looked up in Connections, and sends are chained per client
 * through Tail so writes stay in order. Shared state is guarded by Gate, and every event reaches
 * stdout through the single Output writer thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

public sealed class GoalRelayPipe {
  /// <summary>
  /// MessageLimit caps one line in either direction: Read rejects longer pipe lines, and Run
  /// rejects sends whose payload, not counting the appended newline, is longer.
  /// </summary>
  const int MessageLimit = 4 * 1024 * 1024;
  /// <summary>
  /// Throwing on invalid bytes makes malformed UTF-8 raise DecoderFallbackException in Lines.Next
  /// instead of becoming replacement characters; no BOM is written.
  /// </summary>
  static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
  /// <summary>
  /// Shared by Parse and Emit, so every use takes lock(Json).
  /// </summary>
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
  static readonly object Gate = new object();
  static readonly Dictionary<int, Client> Connections = new Dictionary<int, Client>();
  /// <summary>
  /// Read and write tasks registered by Track; shutdown waits on a snapshot of this list.
  /// </summary>
  static readonly List<Task> Clients = new List<Task>();
  static readonly Output Events = new Output();
  /// <summary>
  /// The instance currently waiting for a connection; Accept replaces it after each connect, and
  /// shutdown disposes it to end the pending wait.
  /// </summary>
  static NamedPipeServerStream Listener = null;
  static bool Stopping = false;
  /// <summary>
  /// Pre-incremented, so connection ids start at 1 and pass the id &gt; 0 check in Run.
  /// </summary>
  static int Sequence = 0;

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern SafePipeHandle CreateNamedPipe(string name, uint openMode, uint pipeMode, uint maxInstances, uint outSize, uint inSize, uint timeout, ref SecurityAttributes security);
  [StructLayout(LayoutKind.Sequential)]
  struct SecurityAttributes { public int Length; public IntPtr Descriptor; [MarshalAs(UnmanagedType.Bool)] public bool Inherit; }
  /// <summary>
  /// Creates one pipe instance through the native call so the descriptor applies from creation. It
  /// then reads the ACL back and keeps the stream only if the ACL is protected, owned by sid and
  /// has exactly the two expected rules; otherwise it disposes the stream and throws. first adds an
  /// extra open-mode flag only for the initial instance.
  /// </summary>
  static NamedPipeServerStream MakePipe(string full, PipeSecurity security, SecurityIdentifier sid, bool first) {
    byte[] descriptor = security.GetSecurityDescriptorBinaryForm();
    // The descriptor is pinned so its address stays valid during the native call; finally frees
    // the pin whether creation succeeds or throws.
    GCHandle pin = GCHandle.Alloc(descriptor, GCHandleType.Pinned);
    try {
      var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = pin.AddrOfPinnedObject(), Inherit = false };
      SafePipeHandle handle = CreateNamedPipe(full, (uint)(0x40000003 | (first ? 0x00080000 : 0)), 0x8, 255, 65536, 65536, 0, ref attributes);
      if (handle.IsInvalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
      // The handle is wrapped as asynchronous and not yet connected, which Accept's
      // BeginWaitForConnection relies on.
      var stream = new NamedPipeServerStream(PipeDirection.InOut, true, false, handle);
      PipeSecurity acl = stream.GetAccessControl();
      PipeAccessRule[] rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<PipeAccessRule>().ToArray();
      if (acl.AreAccessRulesProtected && acl.GetOwner(typeof(SecurityIdentifier)).Equals(sid) && rules.Length == 2 &&
          rules.Any(r => r.AccessControlType == AccessControlType.Allow && r.IdentityReference.Equals(sid) && r.PipeAccessRights == PipeAccessRights.FullControl) &&
          rules.Any(r => r.AccessControlType == AccessControlType.Deny && r.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.NetworkSid, null)) && r.PipeAccessRights == PipeAccessRights.FullControl)) {
        return stream;
      }
      stream.Dispose();
      throw new InvalidDataException("Pipe DACL mismatch");
    } finally {
      pin.Free();
    }
  }
  /// <summary>
  /// Any exception from Run becomes one error event carrying only the exception type name and exit
  /// status 1; Finish then flushes queued events.
  /// </summary>
  public static int Main() {
    Console.OutputEncoding = new UTF8Encoding(false);
    var status = 0;
    try { Run().GetAwaiter().GetResult(); }
    catch (Exception error) { Events.Emit(new { type = "error", detail = error.GetType().Name }); status = 1; }
    finally { Events.Finish(); }
    return status;
  }
  /// <summary>
  /// The first stdin line must be an object whose only key is pipeName, and the name must match the
  /// fixed prefix followed by exactly 32 hex digits.
  /// </summary>
  static async Task Run() {
    string name;
    var reader = new Lines(Console.OpenStandardInput(), 32 * 1024 * 1024);
    var start = Parse(await reader.Next());
    if (start.Count != 1 || !start.ContainsKey("pipeName") || !(start["pipeName"] is string)) { throw new InvalidDataException(); }
    name = (string)start["pipeName"];
    if (!Regex.IsMatch(name, @"\A\\\\\.\\pipe\\CodexPocket-goal-relay-[0-9a-fA-F]{32}\z")) { throw new InvalidDataException(); }
    SecurityIdentifier sid;
    using (var identity = WindowsIdentity.GetCurrent()) { sid = identity.User; }
    var security = new PipeSecurity();
    // Protected with no inherited rules, so the two rules added below form the whole DACL that
    // MakePipe checks.
    security.SetAccessRuleProtection(true, false);
    security.SetOwner(sid);
    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
    security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
    Listener = MakePipe(name, security, sid, true);
    // Accept is started before ready is emitted, so a client that connects right after ready finds
    // a listening instance.
    Task clients = Accept(name, security, sid);
    Events.Emit(new { type = "ready", pipeName = name, jsonl = true, owner = sid.Value, utf8NoBom = true, sanitized = true, currentUserOnly = true, networkDenied = true });
    try {
      while (true) {
        Task<string> next = reader.Next();
        // Waiting on all three lets the loop stop when stdout fails or the accept loop ends, even
        // while stdin is idle.
        Task done = await Task.WhenAny(next, clients, Events.Failed.Task);
        if (done == Events.Failed.Task) { throw new IOException("Output unavailable"); }
        if (done == clients) { await clients; throw new IOException("Listener stopped"); }
        string line = await next;
        if (line == null) { continue; }
        Dictionary<string, object> request = Parse(line);
        // Each request needs a positive int id; for example {"command":"close","id":3} passes with
        // Count 2, while any extra key is rejected.
        if (!request.ContainsKey("command") || !(request["command"] is string) || !request.ContainsKey("id") || !(request["id"] is int) || (int)request["id"] <= 0) { throw new InvalidDataException(); }
        string command = (string)request["command"];
        int id = (int)request["id"];
        byte[] bytes = null;
        if (command == "send") {
          if (request.Count != 3 || !request.ContainsKey("data") || !(request["data"] is string)) { throw new InvalidDataException(); }
          string data = (string)request["data"];
          if (data.IndexOfAny(new[] { '\r', '\n' }) >= 0) { throw new InvalidDataException(); }
          // The newline is appended before encoding, so the check subtracts one: data of exactly 4
          // MiB in UTF-8 is still accepted.
          bytes = Utf8.GetBytes(data + "\n");
          if (bytes.Length - 1 > MessageLimit) { throw new InvalidDataException(); }
        } else if (command != "close" || request.Count != 2) { throw new InvalidDataException(); }
        Client client;
        lock (Gate) { Connections.TryGetValue(id, out client); }
        // An unknown id, such as one already closed, is reported but does not stop the relay.
        if (client == null) { Events.Emit(new { type = "error", id = id, detail = "unknown_connection" }); continue; }
        // Close only disposes the pipe; Read then ends, removes the entry and emits the closed
        // event.
        if (command == "close") { client.Dispose(); continue; }
        lock (Gate) {
          // PendingBytes counts queued but unwritten bytes; with 8,000,000 pending, a 400,000-byte
          // send exceeds 8,388,608, so the client is dropped instead of queued.
          if (client.PendingBytes + bytes.Length > 8 * 1024 * 1024) { client.Dispose(); Events.Emit(new { type = "error", id = id, detail = "output_backpressure" }); continue; }
          client.PendingBytes += bytes.Length;
          // Each write awaits the previous Tail, so writes to one client go out in arrival order
          // while Run does not wait for them.
          client.Tail = Write(client, client.Tail, bytes);
          Track(client.Tail);
        }
      }
    } finally {
      // Stopping is set under Gate before Listener and the pipes are disposed, so Accept and Read
      // treat the resulting exceptions as shutdown, not errors.
      lock (Gate) { Stopping = true; Listener.Dispose(); foreach (Client client in Connections.Values.ToArray()) { client.Dispose(); } }
      // Errors from the accept loop are ignored once shutdown has begun; then all tracked read and
      // write tasks are awaited.
      try { clients.GetAwaiter().GetResult(); } catch (Exception) { }
      Task[] pending;
      lock (Gate) { pending = Clients.ToArray(); }
      Task.WhenAll(pending).GetAwaiter().GetResult();
    }
  }
  /// <summary>
  /// After each connection, the next instance is created under Gate before the client is
  /// registered. If that creation fails, the connected stream is disposed and the exception ends
  /// the loop, which Run reports as the listener stopping.
  /// </summary>
  static async Task Accept(string full, PipeSecurity security, SecurityIdentifier sid) {
    try {
      while (true) {
        NamedPipeServerStream current;
        lock (Gate) { if (Stopping) { return; } current = Listener; }
        await Task.Factory.FromAsync(current.BeginWaitForConnection, current.EndWaitForConnection, null);
        lock (Gate) {
          // Stopping may have been set during the wait; returning here avoids registering a client
          // during shutdown.
          if (Stopping) { return; }
          try { Listener = MakePipe(full, security, sid, false); }
          catch { current.Dispose(); throw; }
          var client = new Client(++Sequence, current);
          Connections.Add(client.Id, client);
          Events.Emit(new { type = "connect", id = client.Id });
          Track(Read(client));
        }
      }
    } catch (ObjectDisposedException) {
      if (!Stopping) { throw; }
    } catch (IOException) {
      if (!Stopping) { throw; }
    }
  }
  /// <summary>
  /// Only a JSON object is accepted; arrays, scalars and null give InvalidDataException.
  /// </summary>
  static Dictionary<string, object> Parse(string line) {
    if (line == null) { throw new InvalidDataException(); }
    Dictionary<string, object> value;
    lock (Json) { value = Json.DeserializeObject(line) as Dictionary<string, object>; }
    if (value == null) { throw new InvalidDataException(); }
    return value;
  }
  /// <summary>
  /// Callers hold Gate while adding; the continuation takes Gate to remove each task once it
  /// finishes.
  /// </summary>
  static void Track(Task task) { Clients.Add(task); task.ContinueWith(done => { lock (Gate) { Clients.Remove(done); } }); }
  sealed class Client : IDisposable {
    public readonly int Id;
    public readonly NamedPipeServerStream Pipe;
    /// <summary>
    /// Starts as a completed task so the first write proceeds at once.
    /// </summary>
    public Task Tail = Task.FromResult(0);
    public int PendingBytes;
    public Client(int id, NamedPipeServerStream pipe) { Id = id; Pipe = pipe; }
    public void Dispose() { Pipe.Dispose(); }
  }
  /// <summary>
  /// Forwards each client line as a data event, then always disposes the pipe, removes the
  /// connection and emits closed. reason stays null for a clean end, after disposal and for IO
  /// errors during shutdown; otherwise it holds the exception type name.
  /// </summary>
  static async Task Read(Client client) {
    string reason = null;
    try {
      var reader = new Lines(client.Pipe, MessageLimit);
      string message;
      while ((message = await reader.Next()) != null) { Events.Emit(new { type = "data", id = client.Id, data = message }); }
    } catch (IOException error) {
      if (!Stopping) { reason = error.GetType().Name; }
    } catch (InvalidDataException error) {
      reason = error.GetType().Name;
    } catch (ObjectDisposedException) {
    } catch (DecoderFallbackException error) {
      reason = error.GetType().Name;
    } finally { client.Dispose(); lock (Gate) { Connections.Remove(client.Id); } Events.Emit(new { type = "closed", id = client.Id, reason = reason }); }
  }
  /// <summary>
  /// PendingBytes is reduced in finally whether or not the write succeeds, balancing the addition
  /// made in Run.
  /// </summary>
  static async Task Write(Client client, Task previous, byte[] data) {
    try {
      await previous;
      try { await client.Pipe.WriteAsync(data, 0, data.Length); }
      catch (IOException) { client.Dispose(); Events.Emit(new { type = "error", id = client.Id, detail = "connection_closed" }); }
      catch (ObjectDisposedException) { Events.Emit(new { type = "error", id = client.Id, detail = "connection_closed" }); }
    } finally { lock (Gate) { client.PendingBytes -= data.Length; } }
  }
  /// <summary>
  /// The 4096-byte buffer and its Position and Count persist between calls, so bytes after one
  /// newline are kept for the next line.
  /// </summary>
  sealed class Lines {
    readonly Stream Stream;
    readonly byte[] Buffer = new byte[4096];
    readonly int Limit;
    int Position, Count;
    public Lines(Stream stream, int limit) { Stream = stream; Limit = limit; }
    /// <summary>
    /// Returns a line without its LF, or null at end of stream with no bytes pending; end of stream
    /// mid-line throws. With Limit 3, "abc\n" returns "abc", but a fourth byte before the LF
    /// throws, including a CR.
    /// </summary>
    public async Task<string> Next() {
      var bytes = new List<byte>();
      while (true) {
        if (Position == Count) {
          Count = await Stream.ReadAsync(Buffer, 0, Buffer.Length);
          Position = 0;
          if (Count == 0) { if (bytes.Count != 0) { throw new InvalidDataException("Incomplete line"); } return null; }
        }
        byte value = Buffer[Position++];
        if (value == 10) {
          // Only a CR directly before the LF is dropped; a CR elsewhere stays in the text.
          if (bytes.Count > 0 && bytes[bytes.Count - 1] == 13) { bytes.RemoveAt(bytes.Count - 1); }
          return Utf8.GetString(bytes.ToArray());
        }
        if (bytes.Count == Limit) { throw new InvalidDataException("Line too long"); }
        bytes.Add(value);
      }
    }
  }
  sealed class Output {
    /// <summary>
    /// The bound of 64 lines means a stalled stdout fills the queue. TryAdd then waits up to ten
    /// seconds for room; if none comes, Failed is set and Run stops instead of blocking callers
    /// that hold Gate for good.
    /// </summary>
    readonly BlockingCollection<string> Queue = new BlockingCollection<string>(64);
    readonly Thread Writer;
    public readonly TaskCompletionSource<bool> Failed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    public Output() { Writer = new Thread(Write) { IsBackground = true }; Writer.Start(); }
    public void Emit(object value) { string text; lock (Json) { text = Json.Serialize(value); } if (!Queue.TryAdd(text, 10000)) { Failed.TrySetResult(true); } }
    /// <summary>
    /// The single writer thread prints lines in queue order; an IOException from stdout sets
    /// Failed, after which Emit calls time out on the full queue.
    /// </summary>
    void Write() { try { foreach (var text in Queue.GetConsumingEnumerable()) { Console.WriteLine(text); } } catch (IOException) { Failed.TrySetResult(true); } }
    /// <summary>
    /// CompleteAdding lets the consuming loop end after the remaining lines, and Join waits at most
    /// one second for that.
    /// </summary>
    public void Finish() { Queue.CompleteAdding(); Writer.Join(1000); }
  }
}
