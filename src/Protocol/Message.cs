namespace FentaRix.Core.Protocol;

public abstract partial record Message;
