using Xunit;

namespace AlnoRex.Tests.Licensing;

/// <summary>
/// Tests that touch the static licence runtime or license.config.json run one at a time.
/// </summary>
[CollectionDefinition("Licence", DisableParallelization = true)]
public class LicenceCollection
{
}
