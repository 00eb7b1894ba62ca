/*
 * A document service fixed to the sales (Verkauf) entry direction.
 */
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;
namespace IxlaNo.Documents;
public sealed class SalesDocumentService : DocumentService { protected override Erfassungsart Direction => Erfassungsart.Verkauf; }
