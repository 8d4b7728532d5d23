/*
 * Carries the state before and after each ManagedTransport transition.
 */
using Rensadex.Contracts.Transports;

namespace Rensadex.TransportFramework;

public sealed record TransportConnectionStateChangedEventArgs(
    TransportConnectionState PreviousState,
    TransportConnectionState CurrentState);
