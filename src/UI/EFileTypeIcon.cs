/*
 * Lists file type icons, mostly named by extension. The @ prefix lets file serve as a member name.
 */
namespace Norvinix.UI
{
    internal enum EFileTypeIcon
    {
        avi,
        doc,
        docx,
        exe,
        @file,
        file2,
        html,
        jpeg,
        jpg,
        js,
        mp3,
        mp4,
        odt,
        pdf,
        png,
        ppt,
        psd,
        zip,
        txt,
        xls,
        xlsx,
    }
}
