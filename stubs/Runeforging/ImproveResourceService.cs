// Stand-in for Runeforging 1.1.5's resource service: Improve checks and pays through a contract on
// Player found by reflection (HaveRequirements taking Piece.Requirement[], which this host lacks).
#if !LEGACY
using System.Reflection;

namespace BalrondItemRarity.Resources {
    public static class ImproveResourceService {
        public static MethodInfo HaveRequirementsMethod =
            typeof(Player).GetMethod("HaveRequirements", new[] { typeof(Piece.Requirement[]), typeof(bool), typeof(int) });
        private static MethodInfo contract;
        static ImproveResourceService() { ResolveExternalContract(); }

        public static void ResolveExternalContract() {
            contract = HaveRequirementsMethod != null && HaveRequirementsMethod.ReturnType == typeof(bool) ? HaveRequirementsMethod : null;
        }
        public static void RefreshExternalContract() { ResolveExternalContract(); }
        public static bool ExternalHasRequirements(Player player, Piece.Requirement[] requirements) {
            return contract != null && (bool)contract.Invoke(player, new object[] { requirements, false, 1 });
        }
        // Pays through Player.ConsumeResources, whichever of its two known forms this host has.
        public static bool ExternalConsume(Player player, Piece.Requirement[] requirements) {
            if (contract == null) return false;
            MethodInfo consume = typeof(Player).GetMethod("ConsumeResources");
            if (consume.GetParameters().Length == 4) {
                consume.Invoke(player, new object[] { requirements, 1, -1, 1 });
                return true;
            }
            consume.Invoke(player, new object[] { requirements, 1 });
            return true;
        }
    }
}
#endif
