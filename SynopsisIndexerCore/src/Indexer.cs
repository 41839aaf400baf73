/*
 * Delegate types for indexing start, success, failure and lock events, plus a path callback.
 */
namespace Synopsis.IndexerCore {
    public delegate void DangerousLevelHandler(string path);
    public delegate void IndexingStartEventHandler();
    public delegate void IndexingSuccessEventHandler();
    public delegate void IndexingFailureEventHandler();
    public delegate void IndexingLockedEventHandler();
}
