/*
 * A document service fixed to the purchase (Einkauf) entry direction.
 */
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;
namespace IxlaNo.Documents;
public sealed class PurchaseDocumentService : DocumentService { protected override Erfassungsart Direction => Erfassungsart.Einkauf; }
