using System;
namespace FentaRix.Core.Protocol;

public sealed record FileAckMsg(Guid TransferId, long Received) : Message;

public sealed record FileDoneMsg(Guid TransferId) : Message;

public sealed record FileCancelMsg(Guid TransferId, string Reason) : Message;
