/*
 * Document workflow service set up for sales documents.
 */
namespace IxlaNo.Documents
{
    public sealed class SalesWorkflowService : DocumentWorkflowService
    {
        protected override bool Sales => true;
    }
}
