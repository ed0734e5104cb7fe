/*
 * Courier values; a join can be refused as UnknownCourier.
 */
namespace TheLastJump.Bootstrap;
public enum Courier { Milla, Fenn }
