// Stand-in for the recording host's proxy type: the host hands DrataDor a pointer to it through
// SetControllingProxy. The plug-in only keeps the pointer, so the stand-in holds nothing.
internal struct IADILCCProxy
{
}
