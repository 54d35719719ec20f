/*
 * An immutable record for one protection check: its id, texts, severity and weight from the
 * constructor, plus an optional repair delegate with its label and advice text, which are set
 * through initializers. ProtectionScore.Compute sums Weight by Severity, and NextFix picks among
 * items whose IsOk is false, so these two properties drive both the score and which repair is
 * offered first. Equality and hashing cover every field, including the Fix delegate.
 */
using System.Threading;

namespace Belrivel.Core;

/// <summary>One live check against Defender, Firewall etc.
/// Fix is null when the item cannot be repaired from inside the app; Advice then says what the user has to do instead.</summary>
public sealed record ProtectionItem : System.IEquatable<ProtectionItem>
{
    /// <summary>
    /// Weight defaults to 10 when omitted. FixLabel, Fix and Advice are not parameters here, so an
    /// item built with this constructor alone leaves all three null until an object initializer or
    /// a with-expression sets them.
    /// </summary>
    public ProtectionItem(
        string Id,
        string Title,
        string Detail,
        Severity Severity,
        int Weight = 10)
    {
        this.Id = Id;
        this.Title = Title;
        this.Detail = Detail;
        this.Severity = Severity;
        this.Weight = Weight;
    }

    private readonly string _id;

    private readonly string _title;

    private readonly string _detail;

    private readonly Severity _severity;

    private readonly int _weight;

    /// <summary>
    /// This and the next two fields are written only by their init accessors or the copy
    /// constructor, never by the public constructor.
    /// </summary>
    private readonly string _fixLabel;

    private readonly System.Func<CancellationToken, System.Threading.Tasks.Task<bool>> _fix;

    private readonly string _advice;

    /// <summary>
    /// Equals compares this value, so an item never equals an object of another type. Because the
    /// record is sealed, it is always typeof(ProtectionItem).
    /// </summary>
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
            return _id;
        }
        init
        {
            _id = value;
        }
    }

    public string Title
    {
        get
        {
            return _title;
        }
        init
        {
            _title = value;
        }
    }

    public string Detail
    {
        get
        {
            return _detail;
        }
        init
        {
            _detail = value;
        }
    }

    public Severity Severity
    {
        get
        {
            return _severity;
        }
        init
        {
            _severity = value;
        }
    }

    public int Weight
    {
        get
        {
            return _weight;
        }
        init
        {
            _weight = value;
        }
    }

    public string FixLabel
    {
        get
        {
            return _fixLabel;
        }
        init
        {
            _fixLabel = value;
        }
    }

    public System.Func<CancellationToken, System.Threading.Tasks.Task<bool>> Fix
    {
        get
        {
            return _fix;
        }
        init
        {
            _fix = value;
        }
    }

    public string Advice
    {
        get
        {
            return _advice;
        }
        init
        {
            _advice = value;
        }
    }

    /// <summary>
    /// Relies on the numeric order of the Severity enum: every member at or below Ok counts as OK,
    /// so reordering that enum changes which items NextFix offers and which count as passing.
    /// </summary>
    public bool IsOk => Severity <= Severity.Ok;

    /// <summary>
    /// Produces text such as "ProtectionItem { Id = x, Title = y, ... IsOk = False }". PrintMembers
    /// always returns true, so the space before the closing brace is always added.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("ProtectionItem");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack if printing
        // recurses too deeply.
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
        // A delegate appended as an object prints its type name, not the method it points to, and
        // a null Fix appends nothing.
        builder.Append((object?)Fix);
        builder.Append(", Advice = ");
        builder.Append((object?)Advice);
        builder.Append(", IsOk = ");
        builder.Append(IsOk.ToString());
        return true;
    }

    /// <summary>
    /// Starts from the type's hash and, for each field in declaration order, multiplies the running
    /// value by a constant and adds the field's hash. Null strings and a null delegate contribute
    /// 0, so the result stays defined when the optional members are unset.
    /// </summary>
    public override int GetHashCode()
    {
        return (((((((((((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract)
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_id))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_title))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_detail))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<Severity>.Default.GetHashCode(_severity))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_weight))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_fixLabel))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<System.Func<CancellationToken, System.Threading.Tasks.Task<bool>>>.Default.GetHashCode(_fix))
            * -1521134295)
            + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_advice);
    }

    /// <summary>
    /// Checks reference identity first, then null, then type, then each field. Strings compare
    /// ordinally, and Fix compares by delegate equality (same method and target), so two items with
    /// identical text but separately created lambdas can be unequal.
    /// </summary>
    public bool Equals(ProtectionItem? other)
    {
        return (object)this == other
            || ((object?)other is not null
            && EqualityContract == other.EqualityContract
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_id, other._id)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_title, other._title)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_detail, other._detail)
            && System.Collections.Generic.EqualityComparer<Severity>.Default.Equals(_severity, other._severity)
            && System.Collections.Generic.EqualityComparer<int>.Default.Equals(_weight, other._weight)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_fixLabel, other._fixLabel)
            && System.Collections.Generic.EqualityComparer<System.Func<CancellationToken, System.Threading.Tasks.Task<bool>>>.Default.Equals(_fix, other._fix)
            && System.Collections.Generic.EqualityComparer<string>.Default.Equals(_advice, other._advice));
    }

    /// <summary>
    /// Backs with-expressions: it copies field by field, so the copy shares the same Fix delegate
    /// and string references as the original.
    /// </summary>
    private ProtectionItem(ProtectionItem original)
    {
        _id = original._id;
        _title = original._title;
        _detail = original._detail;
        _severity = original._severity;
        _weight = original._weight;
        _fixLabel = original._fixLabel;
        _fix = original._fix;
        _advice = original._advice;
    }

    /// <summary>
    /// Yields only the five constructor values, so positional deconstruction never exposes
    /// FixLabel, Fix or Advice.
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
