/*
 * Declares class delta in the updater namespace; it has no members.
 */
namespace UpdaterNamespace
{
    class delta
    {
    }
}
