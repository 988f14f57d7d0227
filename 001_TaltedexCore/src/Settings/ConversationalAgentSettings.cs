namespace Taltedex.Core.Settings;
