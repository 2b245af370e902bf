/*
 * Names four announcement kinds: failure, translation start and stop, idle warning.
 */
namespace Zenralix.App.ViewModels;

public enum AnnouncementKind
{
    Failure,
    TranslationStarted,
    TranslationStopped,
    IdleWarning,
}
