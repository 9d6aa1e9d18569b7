namespace TachoShareAgent.Model
{
    public enum FileFormat
    {
        DDD,
        TGD,
        V1C1
    }

    /// <summary>
    /// Which kind of files a request is for.
    /// </summary>
    public enum Type
    {
        Vehicle,
        Driver
    }

    public static class FileFormatExtensions
    {
        /// <summary>
        /// The service's format parameter: V1C1 is V1 for vehicle files and C1 for driver cards.
        /// </summary>
        public static string ToString(FileFormat format, Type type)
        {
            if (format == FileFormat.V1C1)
            {
                return type == Type.Vehicle ? "V1" : "C1";
            }
            return format.ToString();
        }
    }
}
