/*
 * An HTTP 400 request error carrying a fixed expired-code message.
 */
using System.Net;

namespace PocketVibe.Core;

public sealed class ExpiredActivationException() : HttpRequestException("This connection code expired. Show a new QR code to continue.", null, HttpStatusCode.BadRequest);
