namespace Taltedex.Core.Status;
