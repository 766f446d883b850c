namespace FentaRix.Core;

public enum DeviceIcon { Auto, Desktop, Laptop, Tower }

public enum EdgeSwitching { Immediate, Push, HoldCtrl }

public enum OsKind : byte { Unknown, Windows, Mac, Linux }

public enum Role { Server, Client }
