/*
 * Runs a host-identity signer that accepts only tightly framed request messages. `RunWindows`
 * keeps a non-exportable P-256 machine key in the Windows platform crypto provider. Its "sign"
 * command passes input through `ReadBounded`, then `Decode`, then `Valid` (which uses `Fields`)
 * before signing. `VerifyDevice` checks an ECDSA signature that is supplied as JSON. `SelfTest`
 * runs the same parsing with a software key and feeds it accepted and rejected cases. Every
 * exception reaches one catch, which prints a single refusal message and exits with code 1.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Machine-scope key name used by both initialize and open, so every command after initialize works
// with the same key.
const string KeyName = "Dravifen.Sandbox.Host.v1";

// The fingerprint is the lowercase hex of the SHA-256 hash, 64 characters long, so it passes
// `Hex(x, 64)`.
static string Digest(byte[] data) =>
    Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

// Only lowercase hex is accepted, so "AB" fails even though it is valid hex.
static bool Hex(string text, int length) => text.Length == length && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

static byte[] Decode(string encoded)
{
  // The character cap is checked before decoding, which bounds the work done on oversized input.
  if (encoded.Length > 12_000) throw new ArgumentException();
  var bytes = Convert.FromBase64String(encoded);
  // Re-encoding must reproduce the input exactly. `FromBase64String` skips whitespace, so without
  // this check a trailing "\n" or other non-canonical text would be accepted.
  if (bytes.Length > 8192 || Convert.ToBase64String(bytes) != encoded) throw new ArgumentException();
  return bytes;
}

static string[] Fields(byte[] data)
{
  var fields = new List<string>();
  var offset = 0;
  // The second argument makes invalid UTF-8 throw `DecoderFallbackException`, which is an
  // `ArgumentException`, so callers see a single exception type.
  var utf8 = new UTF8Encoding(false, true);
  while (offset < data.Length)
  {
    // A ninth field, or fewer than 4 bytes left for a length header, is rejected rather than
    // ignored.
    if (fields.Count >= 8 || data.Length - offset < 4) throw new ArgumentException();
    var length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
    offset += 4;
    // The length is compared as unsigned against the bytes remaining. For example, a header of FF
    // FF FF FF reads as 4294967295 and fails the 4096 cap before any cast to int.
    if (length > 4096 || length > (uint)(data.Length - offset)) throw new ArgumentException();
    fields.Add(utf8.GetString(data, offset, (int)length));
    offset += (int)length;
  }
  return fields.ToArray();
}

static bool Valid(byte[] data, string host, long now)
{
  // `NumberStyles.None` allows only digits, and the round-trip comparison rejects leading zeros.
  // With now=1000, values 985 through 1015 pass and 984 fails.
  bool Time(string text) => long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
      && value.ToString(CultureInfo.InvariantCulture) == text
      && value >= now - 15 && value <= now + 15;
  var fields = Fields(data);
  // The field count picks the message kind: 7 fields means a control message and 8 means an
  // approval. In each kind, the host field must equal the caller's fingerprint.
  if (fields.Length == 7)
  {
    return fields[0] == "Dravifen.RegisteredEmulator.Control.v1"
        && fields[1] == host
        && Hex(fields[2], 32)
        && Hex(fields[3], 64)
        && fields[4] is "heartbeat" or "release" or "poll"
        && Time(fields[5])
        && Hex(fields[6], 64);
  }
  if (fields.Length != 8 || fields[0] != "Dravifen.RegisteredEmulator.Approve.v1") return false;
  return Hex(fields[1], 32)
      && fields[2] == host
      && Hex(fields[3], 32)
      && Hex(fields[4], 64)
      && Time(fields[5])
      && Hex(fields[6], 64)
      && Hex(fields[7], 64);
}

static string ReadBounded(int max)
{
  // One extra slot lets the loop detect input longer than max. For max=12000, reading 12001
  // characters proves the input is too long.
  var buffer = new char[max + 1];
  var count = 0;
  int read;
  while (count < buffer.Length && (read = Console.In.Read(buffer, count, buffer.Length - count)) > 0) count += read;
  if (count > max) throw new ArgumentException();
  return new string(buffer, 0, count);
}
static void VerifyDevice()
{
  using var doc = JsonDocument.Parse(ReadBounded(20_000), new JsonDocumentOptions { MaxDepth = 4 });
  var names = doc.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
  // The root must have exactly these three distinct property names. `MaxDepth` limits nesting
  // while parsing.
  if (names.Length != 3 || names.Distinct().Count() != 3 || !names.Order().SequenceEqual(["payload", "publicKey", "signature"])) throw new ArgumentException();
  byte[] Part(string name, int max)
  {
    // `GetString` throws if the property is not a JSON string, and that exception ends in the
    // top-level catch.
    var text = doc.RootElement.GetProperty(name).GetString()!;
    var bytes = Convert.FromBase64String(text);
    if (bytes.Length > max || Convert.ToBase64String(bytes) != text) throw new ArgumentException();
    return bytes;
  }
  var key = Part("publicKey", 256);
  var payload = Part("payload", 8192);
  var signature = Part("signature", 72);
  using var ecdsa = ECDsa.Create();
  // `consumed` must equal the key length, so trailing bytes after the SubjectPublicKeyInfo are
  // refused.
  ecdsa.ImportSubjectPublicKeyInfo(key, out var consumed);
  // The signature must be DER-encoded. A key size other than 256 or any failed check throws, and
  // the output line is skipped.
  if (consumed != key.Length || ecdsa.KeySize != 256 || signature.Length < 8 || !ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
    throw new CryptographicException();
  Console.WriteLine("{\"verified\":true}");
}

try
{
  // These two commands run before the OS check, so they work without Windows or a TPM.
  if (args.Length == 1 && args[0] == "protocol-selftest") { SelfTest(); return 0; }
  if (args.Length == 1 && args[0] == "verify-device") { VerifyDevice(); return 0; }
  if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Windows TPM required; no software fallback");
  RunWindows(args);
  return 0;
}
catch (Exception)
{
  Console.Error.WriteLine("Host identity refused. Windows TPM and operator enrollment are required; no automatic re-key or software fallback.");
  return 1;
}

[SupportedOSPlatform("windows")]
static void RunWindows(string[] args)
{
  if (args.Length != 1) throw new ArgumentException();
  var provider = CngProvider.MicrosoftPlatformCryptoProvider;
  if (args[0] == "initialize")
  {
    // Initialize refuses to replace an existing key. Creating a new key is a separate, explicit
    // step from using one.
    if (CngKey.Exists(KeyName, provider, CngKeyOpenOptions.MachineKey)) throw new InvalidOperationException();
    using var key = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new()
    {
      Provider = provider,
      ExportPolicy = CngExportPolicies.None,
      KeyUsage = CngKeyUsages.Signing,
      KeyCreationOptions = CngKeyCreationOptions.MachineKey,
    });
    Check(key);
    Console.WriteLine("TPM host identity initialized. Operator enrollment required.");
    return;
  }

  // `Silent` stops the provider from showing UI. A missing key throws and exits through the
  // refusal message.
  using var opened = CngKey.Open(KeyName, provider, CngKeyOpenOptions.MachineKey | CngKeyOpenOptions.Silent);
  Check(opened);
  using var ecdsa = new ECDsaCng(opened);
  var publicSpki = ecdsa.ExportSubjectPublicKeyInfo();
  // This fingerprint is the value that `Valid` requires in each request's host field.
  var fingerprint = Digest(publicSpki);
  if (args[0] == "identity")
  {
    using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
        Microsoft.Win32.RegistryView.Registry64);
    using var sub = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false)
        ?? throw new InvalidOperationException();
    // The machine GUID is reported only as a prefixed SHA-256 digest, never as raw text.
    if (!Guid.TryParse(sub.GetValue("MachineGuid") as string, out var machineGuid)) throw new InvalidOperationException();
    Console.WriteLine(JsonSerializer.Serialize(new
    {
      Host = fingerprint,
      MachineDigest = Digest(Encoding.UTF8.GetBytes("dravifen-host:" + machineGuid.ToString("D"))),
      PublicKey = Convert.ToBase64String(publicSpki),
      KeyStorage = "windows-tpm",
    }));
    return;
  }
  if (args[0] == "sign")
  {
    var request = Decode(ReadBounded(12_000));
    // Time is checked against current UTC seconds, so a request signs only within 15 seconds of
    // its timestamp.
    if (!Valid(request, fingerprint, DateTimeOffset.UtcNow.ToUnixTimeSeconds())) throw new ArgumentException();
    var signature = ecdsa.SignData(request, HashAlgorithmName.SHA256,
        DSASignatureFormat.Rfc3279DerSequence);
    Console.WriteLine(Convert.ToBase64String(signature));
    return;
  }
  if (args[0] == "audit-selftest")
  {
    var content = Encoding.UTF8.GetBytes("dravifen-owned-tpm-self-test");
    var signature = ecdsa.SignData(content, HashAlgorithmName.SHA256,
      DSASignatureFormat.Rfc3279DerSequence);
    if (!ecdsa.VerifyData(content, signature, HashAlgorithmName.SHA256,
        DSASignatureFormat.Rfc3279DerSequence)) throw new CryptographicException();
    var denied = false;
    // A successful export means the key can leave the provider. Its bytes are zeroed and `denied`
    // stays false, which causes the throw below.
    try { CryptographicOperations.ZeroMemory(opened.Export(CngKeyBlobFormat.EccPrivateBlob)); }
    catch (CryptographicException) { denied = true; }
    if (!denied) throw new CryptographicException();
    Console.WriteLine("{\"signatureVerified\":true,\"privateExportDenied\":true,\"keyStorage\":\"windows-tpm\"}");
    return;
  }
  throw new ArgumentException();
}

[SupportedOSPlatform("windows")]
static void Check(CngKey key)
{
  // Each property must match the creation settings used by initialize. This check runs after both
  // create and open.
  if (key.Provider != CngProvider.MicrosoftPlatformCryptoProvider
      || key.ExportPolicy != CngExportPolicies.None
      || key.Algorithm != CngAlgorithm.ECDsaP256
      || !key.IsMachineKey || key.IsEphemeral)
    throw new CryptographicException();
}
static byte[] Frame(params string[] fields)
{
  using var stream = new MemoryStream();
  foreach (var field in fields)
  {
    var bytes = Encoding.UTF8.GetBytes(field);
    // Writes a 4-byte length header before each field so the result can be read back by `Fields`.
    stream.Write(BitConverter.GetBytes(bytes.Length));
    stream.Write(bytes);
  }
  return stream.ToArray();
}
static void SelfTest()
{
  // Uses a software P-256 key, since this path never reaches the TPM.
  using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
  var expected = Digest(ecdsa.ExportSubjectPublicKeyInfo());
  var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
  var control = new[] { "Dravifen.RegisteredEmulator.Control.v1", expected, new string('a', 32), new string('b', 64), "heartbeat", now.ToString(CultureInfo.InvariantCulture), new string('c', 64) };
  var accepted = 0;
  var negative = 0;
  foreach (var action in new[] { "heartbeat", "release", "poll" })
  {
    var fields = (string[])control.Clone();
    fields[4] = action;
    var request = Decode(Convert.ToBase64String(Frame(fields)));
    // `Decode` is applied to the framed message so the self-test also covers the base64 envelope
    // check.
    if (!Valid(request, expected, now)) throw new Exception();
    var signature = ecdsa.SignData(request, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    using var verifier = ECDsa.Create();
    // Verifies with a key rebuilt from the exported SubjectPublicKeyInfo, which checks
    // interoperability of DER signatures.
    verifier.ImportSubjectPublicKeyInfo(ecdsa.ExportSubjectPublicKeyInfo(), out _);
    if (!verifier.VerifyData(request, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new Exception();
    accepted++;
  }
  var approve = Frame("Dravifen.RegisteredEmulator.Approve.v1", new string('d', 32), expected, new string('a', 32), new string('b', 64), now.ToString(CultureInfo.InvariantCulture), new string('c', 64), new string('e', 64));
  if (!Valid(approve, expected, now)) throw new Exception();
  accepted++;
  // Each case changes one control field. Index 1 breaks the host match, index 5 covers the
  // ±16-second and leading-zero cases, and the others break format.
  foreach (var (index, value) in new (int, string)[] { (0, "other"), (1, new string('e', 64)), (2, "bad"), (3, "bad"), (4, "erase"), (5, (now - 16).ToString()), (5, (now + 16).ToString()), (5, "0" + now), (6, "short") })
  {
    var fields = (string[])control.Clone();
    fields[index] = value;
    if (Valid(Frame(fields), expected, now)) throw new Exception();
    negative++;
  }
  // Framing cases may return false or throw `ArgumentException`. The extra-field frame has 8
  // fields without the approval tag, and the truncated frame throws.
  byte[][] invalid = [
    Frame(control.Concat(["extra"]).ToArray()),
    Frame("dravifen-sandbox-host-v1"),
    Frame(control)[..^1],
    [255, 255, 255, 255],
  ];
  foreach (var candidate in invalid)
  {
    try { if (Valid(candidate, expected, now)) throw new Exception("accepted"); }
    catch (ArgumentException) { }
    negative++;
  }
  string[] invalidEnvelopes = [Convert.ToBase64String(Frame(control)) + "\n", "not-base64", new string('a', 12_001)];
  foreach (var candidate in invalidEnvelopes)
  {
    try { Decode(candidate); throw new Exception("accepted"); }
    catch (ArgumentException) { }
    catch (FormatException) { }
    negative++;
  }
  // Counts come out as 4 positive cases (three control actions and one approval) and 16 negative
  // cases (9 field changes, 4 framing errors, 3 envelopes).
  Console.WriteLine(JsonSerializer.Serialize(new { registeredProtocolValid = true, positive = accepted, negative, derInterop = true, windowsTpmExecuted = false, noSoftwareSigningFallback = true }));
}
