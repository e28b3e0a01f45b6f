/*
 * Creates model ids through a replaceable static source, and falls back to random GUID ids
 * whenever ModelIdSource is null.
 */
namespace ValsaRio.Persistence
{
    public static class ModelHelper
    {
        private static IModelIdSource fallBackModelIdSource = new GuidSource();

        public static IModelIdSource ModelIdSource { get; set; }
        public static string CreateId()
        {
            return (ModelIdSource ?? fallBackModelIdSource).Create();
        }
    }
}
