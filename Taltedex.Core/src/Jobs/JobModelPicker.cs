namespace Taltedex.Core.Jobs;
