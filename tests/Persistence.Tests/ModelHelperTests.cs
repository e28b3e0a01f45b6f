using ValsaRio.Persistence;

namespace Persistence.Tests;

public class ModelHelperTests
{
    private class CountingSource : IModelIdSource
    {
        private int count;

        /// <summary>
        /// Interlocked keeps ids distinct when tests on other threads take them at once.
        /// </summary>
        public string Create() => $"note-{Interlocked.Increment(ref count)}";
    }

    [Fact]
    public void GivesModelsIds()
    {
        var first = new Note();
        // The default ids parse as GUIDs, and two notes never share one.
        Assert.True(Guid.TryParse(first.Id, out _));
        Assert.NotEqual(first.Id, new Note().Id);

        ModelHelper.ModelIdSource = new CountingSource();
        try
        {
            // Tests in other classes may run meanwhile and take ids from the same source.
            Assert.StartsWith("note-", new Note().Id);
            Assert.StartsWith("note-", ModelHelper.CreateId());
        }
        finally
        {
            // The source is static and shared, so it is reset in finally even when an assertion
            // fails.
            ModelHelper.ModelIdSource = null!;
        }
    }
}
