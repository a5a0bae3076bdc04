/*
 * Classifies writer notifications, such as file creation or closing, path changes and storage
 * failure.
 */
namespace EVRALIX.ZalsavioEngine
{
    public enum WriterEventType
    {
        General = 0,
        FileCreated = 1,
        FileClosed = 2,
        PathChanged = 3,
        StorageFailed = 4,
    }
}
