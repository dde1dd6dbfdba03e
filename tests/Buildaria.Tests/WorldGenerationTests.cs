using Buildaria.World;

namespace Buildaria.Tests;

public class WorldGenerationTests
{
    [Fact]
    public void Placeholder() { }
}
