/*
 * Names the kinds of RFB error as one enum, valued from zero in declaration order.
 */
using System;
using System.Collections.Concurrent;
using Taltedex.Core.Offline;

namespace Taltedex.Core.Screen;

public enum RfbErrorKind
{
    BadVersion,
    NoSecurity,
    SecurityFailed,
    BadSize,
    UnknownMessage,
    UnknownEncoding,
    RectOutside,
    TooLong,
    Zlib,
    BadFilter,
    BadJpegs,
    Overflow
}
