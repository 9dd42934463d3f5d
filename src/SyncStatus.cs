/*
 * Named states the sync status can take, from idle to not signed in.
 */
namespace RENNERIO.Dump
{
    public enum SyncStatus { Idle, Syncing, Offline, Error, Paused, NotSignedIn }
}
