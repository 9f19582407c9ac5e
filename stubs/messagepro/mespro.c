/* Stand-in for the Message-PRO library file mespro.dll: the work is done by the managed Library
 * stand-in beside it, so the file only names itself; MessagePro checks it against mespro.sig. */
const char *mespro_version(void)
{
    return "Message-PRO stand-in";
}
