/*
 * Document workflow service set up for purchase, not sales, documents.
 */
namespace IxlaNo.Documents
{
    public sealed class PurchaseWorkflowService : DocumentWorkflowService
    {
        protected override bool Sales => false;
    }
}
