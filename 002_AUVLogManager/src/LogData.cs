/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace AUVLogManager
{
    class LogData
    {
        public LogData() { }
    }
}
