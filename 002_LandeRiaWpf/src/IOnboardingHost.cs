/*
 * Lets other code ask its host to show the onboarding panel.
 */
namespace LandeRia.Wpf;
public interface IOnboardingHost { void ShowOnboardingPanel(); }
