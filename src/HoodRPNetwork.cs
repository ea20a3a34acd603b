using LabFusion.Network;
using LabFusion.SDK.Modules;

namespace bonelab_template
{
    internal static class HoodRPNetwork
    {
        private static bool _registered;

        // Called every frame; Fusion refuses a handler that is registered twice.
        public static void Register()
        {
            if (_registered)
                return;
            _registered = true;
            ModuleMessageManager.RegisterHandler<HoodRPProfileHandler>();
            ModuleMessageManager.RegisterHandler<HoodRPAnnouncementHandler>();
            ModuleMessageManager.RegisterHandler<HoodRPPropertySaleHandler>();
        }
    }

    internal sealed class HoodRPProfileHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received) =>
            HoodRPMenu.ReceiveProfile(received.ReadData<HoodRPMenu.ProfileData>());
    }

    internal sealed class HoodRPAnnouncementHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received) =>
            HoodRPMenu.ReceiveAnnouncement(received.ReadData<HoodRPMenu.AnnouncementData>().Text);
    }

    internal sealed class HoodRPPropertySaleHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received) =>
            HoodRPMenu.ReceivePropertySale(received.ReadData<HoodRPMenu.PropertySaleData>());
    }
}
