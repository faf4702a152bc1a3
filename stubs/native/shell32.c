/* Stand-in for Windows' shell32.dll on Linux: only SHChangeNotify, which the launcher calls to
 * tell Explorer that icons changed. There is no Explorer here, so it does nothing. Two imports
 * call it (src/Update/FileTypeIcon.cs passes dwItem1 as a pointer, src/Update/FolderIcons.cs as a
 * UTF-16 string); both pass four pointer-sized or smaller arguments and expect no result, so one
 * export serves both. Not part of the launcher; see the README. */
void SHChangeNotify(int event_id, unsigned int flags, const void *item1, const void *item2)
{
    (void)event_id; (void)flags; (void)item1; (void)item2;
}
