namespace Taltedex.Core.Onboarding;
