/*
 * A directive pairs a suggested flow with free-text comments; AttachOperand copies both into a
 * generic subclass that also carries a typed operand, leaving the original directive unchanged.
 */
using Sytetor.Backup.Desktop.Interoperability.Utility.Streams;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Tools;

public class ActivityDirective
{
    public ActivityFlow SuggestedFlow { get; set; }
    public string Comments { get; set; }

    public ActivityDirective<TOperand> AttachOperand<TOperand>( TOperand operand )
    {
        return new ActivityDirective<TOperand>
        {
            SuggestedFlow = SuggestedFlow,
            Comments = Comments,
            Operand = operand
        };
    }
}

public class ActivityDirective<TOperand> : ActivityDirective
{
    public TOperand Operand { get; set; }
}
