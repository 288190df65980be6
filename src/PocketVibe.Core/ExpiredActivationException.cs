using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text.Json;
using Velopack;

namespace PocketVibe.Core;

public sealed class ExpiredActivationException() : HttpRequestException("This connection code expired. Show a new QR code to continue.", null, HttpStatusCode.BadRequest);
