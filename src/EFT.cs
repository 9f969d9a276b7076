using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.VelneMex.iSMP.Droid
{
    /// <summary>
    /// The payment side of an EAManagement. No payment operation is defined yet.
    /// </summary>
    public class EFT : IEFT
    {
        private readonly EAManagement eam;

        public EFT(EAManagement eaManagement)
        {
            eam = eaManagement;
        }
    }
}
