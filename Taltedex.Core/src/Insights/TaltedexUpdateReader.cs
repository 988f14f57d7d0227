namespace Taltedex.Core.Insights;
