/*
 * Immutable records carry a request and its reply, matched by CorrelationId.
 */
using System;

namespace Rensadex.RuntimeGateway.ControlPlane;

public sealed record GatewayRequest(Guid CorrelationId, string Method, string Path, string? Body);

public sealed record GatewayResponse(Guid CorrelationId, int StatusCode, string? Body);
