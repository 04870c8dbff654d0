// Stand-in for the interop type of the trainer's OCX control (nidatrainer.ocx), a COM server that
// is installed apart from this program. It holds only the members that MainWindow.checkOcx calls;
// each call returns a communications code, 61 (CE_COMMOK) when the trainer answered.
namespace SydetoTrainerLib
{
    public interface Echo
    {
        int Address { get; set; }

        int HuntPort();

        int StartCai();

        int EndCai();
    }
}
