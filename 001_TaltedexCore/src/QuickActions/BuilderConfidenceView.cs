namespace Taltedex.Core.QuickActions;
