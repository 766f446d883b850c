namespace FentaRix.Core.Protocol;

public abstract record Message;
