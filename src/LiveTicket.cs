namespace TorlaVel;

/// <summary>
/// Issued carries a ticket; Unauthorized means the token is no longer valid; Failed is anything else.
/// </summary>
internal enum LiveTicketStatus
{
    Issued,
    Unauthorized,
    Failed
}

/// <summary>
/// The answer to a live ticket request; <see cref="Ticket"/> is null unless the ticket was issued.
/// </summary>
internal sealed record LiveTicketResult(LiveTicketStatus Status, string? Ticket);
