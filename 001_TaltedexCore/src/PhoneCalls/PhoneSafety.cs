namespace Taltedex.Core.PhoneCalls;
