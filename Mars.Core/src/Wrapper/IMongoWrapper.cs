namespace Mars.Core.Data.Wrapper
{
    /// <summary>
    /// Marks the output target that writes to MongoDB.
    /// </summary>
    public interface IMongoWrapper
    {
    }
}
