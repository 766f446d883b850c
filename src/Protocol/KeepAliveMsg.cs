namespace FentaRix.Core.Protocol;

public sealed record KeepAliveMsg : Message;
