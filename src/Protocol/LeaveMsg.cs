/*
 * Defines a sealed, field-less message record deriving from Message.
 */
namespace FentaRix.Core.Protocol;

public sealed record LeaveMsg() : Message;
