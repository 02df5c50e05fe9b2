/*
 * Mirrors the sibling CRM component's offline store data into Data, subscribing on start and
 * unsubscribing on stop; subclasses supply BuyItem.
 */
using Ixtarex.OnlinePlatform;
using Ixtarex.Aspects;

namespace Ixtarex.Engine
{
    public abstract partial class OfflineStoreBase : CrmBaseComponent, IFastAccess
    {
        public abstract void BuyItem(string item, int quantity);

        public OfflineStoreData Data { get; private set; }

        protected virtual void OnNewCrmData(object sender, CRMComponent.CrmDataSetArgs crm)
        {
            Data = crm.NewData.OfflineStore;
        }

        public override void OnStart()
        {
            base.OnStart();
            var crmComponent = GetComponent<CRMComponent>();
            crmComponent.CrmDataSet += OnNewCrmData;
            // Applies a config already present at start, since the handler otherwise runs only
            // when the event fires later.
            if (crmComponent.CrmConfig != null)
            {
                OnNewCrmData(crmComponent, new CRMComponent.CrmDataSetArgs(null, crmComponent.CrmConfig));
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            // Looks the CRM component up again, so it must still be present at stop.
            GetComponent<CRMComponent>().CrmDataSet -= OnNewCrmData;
        }
    }
}
