/*
 * Shows that language tags match across regions, separators and case, and that two nulls do not
 * match.
 */
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class LanguageTagsTests
{
    [Fact]
    public void Regions_of_one_language_are_the_same_language()
    {
        Assert.True(LanguageTags.Same("fr-CA", "FR_fr"));
        Assert.False(LanguageTags.Same(null, null));
    }
}
