/*
 * Serializable enumeration naming three item kinds: WPF, MFC and WinForms.
 */
namespace Autodesk.AutoCAD.AcSeamless
{
    [System.Serializable]
    public enum ItemTypes
    {
        WPF,
        MFC,
        WinForms,
    }
}
