using System.Threading;

namespace Belrivel.Core;

/// <summary>One live check against Defender, Firewall etc.
/// Fix is null when the item cannot be repaired from inside the app; Advice then says what the user has to do instead.</summary>
public sealed record ProtectionItem : System.IEquatable<ProtectionItem>
{
    /// <summary>
    /// Only these five values go through the constructor; FixLabel, Fix and Advice are set with an
    /// object initializer or `with`.
    /// </summary>
    public ProtectionItem(
        string Id,
        string Title,
        string Detail,
        Severity Severity,
        int Weight = 10)
    {
        // Plain assignments through the init accessors, so the positional values land in the same
        // backing fields that equality and hashing read.
        this.Id = Id;
        this.Title = Title;
        this.Detail = Detail;
        this.Severity = Severity;
        this.Weight = Weight;
    }

    private readonly string cn;

    private readonly string co;

    private readonly string cp;

    private readonly Severity cq;

    private readonly int cr;

    private readonly string cs;

    /// <summary>
    /// Fix reports success as a bool and takes a token so a long repair can be cancelled.
    /// </summary>
    private readonly System.Func<CancellationToken, System.Threading.Tasks.Task<bool>> cu;

    private readonly string cv;

    private System.Type EqualityContract
    {
        get
        {
            return typeof(ProtectionItem);
        }
    }

    public string Id
    {
        get
        {
            return cn;
        }
        init
        {
            cn = value;
        }
    }

    public string Title
    {
        get
        {
            return co;
        }
        init
        {
            co = value;
        }
    }

    public string Detail
    {
        get
        {
            return cp;
        }
        init
        {
            cp = value;
        }
    }

    public Severity Severity
    {
        get
        {
            return cq;
        }
        init
        {
            cq = value;
        }
    }

    public int Weight
    {
        get
        {
            return cr;
        }
        init
        {
            cr = value;
        }
    }

    public string FixLabel
    {
        get
        {
            return cs;
        }
        init
        {
            cs = value;
        }
    }

    public System.Func<CancellationToken, System.Threading.Tasks.Task<bool>> Fix
    {
        get
        {
            return cu;
        }
        init
        {
            cu = value;
        }
    }

    public string Advice
    {
        get
        {
            return cv;
        }
        init
        {
            cv = value;
        }
    }

    /// <summary>
    /// Relies on the Severity enum's order: any value declared at or below Ok counts as ok, so
    /// reordering that enum changes this result.
    /// </summary>
    public bool IsOk => Severity <= Severity.Ok;

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("ProtectionItem");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Id = ");
        builder.Append((object?)Id);
        builder.Append(", Title = ");
        builder.Append((object?)Title);
        builder.Append(", Detail = ");
        builder.Append((object?)Detail);
        builder.Append(", Severity = ");
        builder.Append(Severity.ToString());
        builder.Append(", Weight = ");
        builder.Append(Weight.ToString());
        builder.Append(", FixLabel = ");
        builder.Append((object?)FixLabel);
        builder.Append(", Fix = ");
        // A delegate prints as its type name, not as the repair it runs.
        builder.Append((object?)Fix);
        builder.Append(", Advice = ");
        builder.Append((object?)Advice);
        builder.Append(", IsOk = ");
        builder.Append(IsOk.ToString());
        return true;
    }

    /// <summary>
    /// Multiply-and-add over every field, including the type. Overflow simply wraps because
    /// arithmetic is unchecked by default.
    /// </summary>
    public override int GetHashCode()
    {
        return (((((((((((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract)
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(cn))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(co))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(cp))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<Severity>.Default.GetHashCode(cq))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(cr))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(cs))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<System.Func<CancellationToken, System.Threading.Tasks.Task<bool>>>.Default.GetHashCode(cu))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(cv);
    }

    /// <summary>
    /// Fix is compared with delegate equality: two items with the same text but different lambda
    /// instances are unequal.
    /// </summary>
    public bool Equals(ProtectionItem? other)
    {
        return (object)this == other
            || ((object?)other is not null
            && EqualityContract == other.EqualityContract
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(cn, other.cn)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(co, other.co)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(cp, other.cp)
            && System.Collections.Generic.EqualityComparer<Severity>.Default.Equals(cq, other.cq)
            && System.Collections.Generic.EqualityComparer<int>.Default.Equals(cr, other.cr)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(cs, other.cs)
            && System.Collections.Generic.EqualityComparer<System.Func<CancellationToken, System.Threading.Tasks.Task<bool>>>.Default.Equals(cu, other.cu)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(cv, other.cv));
    }

    /// <summary>
    /// Copy constructor used by `with`; all eight fields are copied, including the Fix delegate
    /// reference.
    /// </summary>
    private ProtectionItem(ProtectionItem original)
    {
        cn = original.cn;
        co = original.co;
        cp = original.cp;
        cq = original.cq;
        cr = original.cr;
        cs = original.cs;
        cu = original.cu;
        cv = original.cv;
    }

    /// <summary>
    /// Deconstruction yields only the five constructor values; FixLabel, Fix and Advice are left
    /// out.
    /// </summary>
    public void Deconstruct(out string Id, out string Title, out string Detail, out Severity Severity, out int Weight)
    {
        Id = this.Id;
        Title = this.Title;
        Detail = this.Detail;
        Severity = this.Severity;
        Weight = this.Weight;
    }
}
