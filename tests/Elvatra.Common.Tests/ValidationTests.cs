/*
 * Validates sample entities against rules that Validator<T>.Instance builds from property
 * attributes. Further rules are added by hand or as delegates, and the tests also cover nested
 * validation and links between affected properties. Messages are compared as ordered arrays, so
 * the tests expect one message per failing rule, in property declaration order. Rules added to the
 * shared Instance stay on it, which the Shop test depends on when it calls GetErrors right after
 * registering propagation.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Elvatra.Common.Utility;
using Elvatra.Common.Validation;
using Xunit;

namespace Elvatra.Common.Tests;

public class ValidationTests
{
    public ValidationTests()
    {
        // xUnit builds a new instance for every test, so this runs first each time. It fixes
        // formatting to the invariant culture, whose MM/dd/yyyy HH:mm:ss dates the date messages
        // expect.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
    }

    static string[] Messages(IEnumerable<ValidationError> errors) => errors.Select(e => e.Message).ToArray();

    public class Person
    {
        /// <summary>
        /// Nick's message uses its Description text, Nick name, in place of the property name.
        /// </summary>
        [CannotBeEmpty] public string Name { get; set; }
        [IntMustBeInRange(1, 120)] public int Age { get; set; }
        [Description("Nick name"), MinLength(3)] public string Nick { get; set; }
    }

    [Fact]
    public void AttributesOnPropertiesValidateAnEntity()
    {
        // Each invalid property yields one message, for Name, Age and Nick, in that order.
        var person = new Person { Name = "", Age = 200, Nick = "ab" };
        Assert.Equal(new[] { "Name cannot be empty.", "Age must be between 1 and 120.", "Nick name cannot be shorter than 3 characters." },
            Messages(Validator<Person>.Instance.GetErrors(person)));
        // HasErrors can be narrowed to a single property.
        Assert.True(Validator<Person>.Instance.HasErrors(person, "Age"));
        Assert.False(Validator<Person>.Instance.HasErrors(new Person { Name = "A", Age = 1 }));
        // ValidationUtility finds the validator for the object's type, and a null object has no
        // errors.
        Assert.Equal("Age", Assert.Single(ValidationUtility.GetErrors(new Person { Name = "A", Age = 0 })).PropertyName);
        Assert.Empty(ValidationUtility.GetErrors(null));
    }

    public class Order
    {
        public string Code { get; set; }
        public decimal Total { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
    }

    [Fact]
    public void RulesBuiltByHandAndDelegates()
    {
        // The fluent chain adds three rules. The delegate rule reports against End, the property
        // named in its first argument.
        var validator = Validator<Order>.Instance
            .AddRule(new MaxLengthRule<Order>(o => o.Code, 3))
            .AddRule(new DecimalMustBeGreaterThanRule<Order>(o => o.Total, 0m))
            .AddErrorIfRule(o => o.End, o => o.End < o.Start, "End before start");
        var errors = validator.GetErrors(new Order { Code = "ABCD", Total = 0, Start = 5, End = 3 }).ToList();
        Assert.Equal(new[] { "Code cannot be longer than 3 characters.", "Total must be greater than 0.", "End before start" }, Messages(errors));
        Assert.Equal("End", errors[2].PropertyName);
        // A rule that returns null means the entity is valid. Adding the same delegate twice is
        // refused.
        Func<Order, ValidationError> check = o => null;
        validator.AddDelegateValidationRule(check);
        Assert.Throws<InvalidOperationException>(() => validator.AddDelegateValidationRule(check));

        // The inner rule runs only when the condition holds: Start 0 skips it, and Start 1 reports
        // the empty Code.
        var conditional = new ConditionalRule<Order>(o => o.Start > 0, new CannotBeEmptyRule<Order>(o => o.Code));
        Assert.Null(conditional.Validate(new Order { Start = 0 }));
        Assert.Equal("Code cannot be empty.", conditional.Validate(new Order { Start = 1 }).Message);
        var custom = new DelegateValidationRule<Order>(o => o.Total > 100 ? new ValidationError(o, null, "Too much") : null);
        Assert.Equal("Too much", custom.Validate(new Order { Total = 101 }).Message);
    }

    public class Texts
    {
        [MaxLength(3)] public string Max { get; set; }
        [ExactLength(5)] public string Exact { get; set; }
        [CannotBeEmptyOrWhiteSpace] public string Required { get; set; }
        [MinLength(3)] public string Min { get; set; }
    }

    [Fact]
    public void StringRules()
    {
        // A whitespace-only Required fails. An empty Min and a null Max produce no message.
        Assert.Equal(new[] { "Max cannot be longer than 3 characters.", "Exact must be exactly 5 characters.", "Required cannot be empty." },
            Messages(Validator<Texts>.Instance.GetErrors(new Texts { Max = "abcd", Exact = "1234", Required = "  ", Min = "" })));
        Assert.Empty(Validator<Texts>.Instance.GetErrors(new Texts { Max = null, Exact = "12345", Required = "x", Min = "abc" }));
        Assert.Equal(3, new MinLengthRule<Texts>(t => t.Min, 3).MinLength);
    }

    public class Dates
    {
        [DateTimeMustBeAfter("2000-01-01")] public DateTime Start { get; set; }
        [DateTimeMustBeOnOrBefore("2000-12-31")] public DateTime? End { get; set; }
        [DateTimeMustBeInRange("2000-01-01", "2000-12-31")] public DateTime Day { get; set; }
        [DateTimeMustBeBefore("2001-01-01"), DateTimeMustBeOnOrAfter("2000-01-01")] public DateTime? Other { get; set; }
    }

    [Fact]
    public void DateRules()
    {
        // Each value sits on the failing side of its bound. Start on the date itself fails the
        // strict after rule, and End one day past fails on-or-before. Other on 2001-01-01 fails
        // the strict before rule while passing on-or-after.
        var bad = new Dates { Start = new DateTime(2000, 1, 1), End = new DateTime(2001, 1, 1), Day = new DateTime(2001, 1, 1), Other = new DateTime(2001, 1, 1) };
        Assert.Equal(new[]
        {
            "Start must be after 01/01/2000 00:00:00.",
            "End must be on or before 12/31/2000 00:00:00.",
            "Day must be between 01/01/2000 00:00:00 and 12/31/2000 00:00:00.",
            "Other must be before 01/01/2001 00:00:00.",
        }, Messages(Validator<Dates>.Instance.GetErrors(bad)));
        // The passing values sit on the inclusive edges: Day on the last day of the range and
        // Other on the on-or-after date. A null End is accepted.
        var good = new Dates { Start = new DateTime(2000, 1, 2), End = null, Day = new DateTime(2000, 12, 31), Other = new DateTime(2000, 1, 1) };
        Assert.Empty(Validator<Dates>.Instance.GetErrors(good));
    }

    public class Numbers
    {
        [DecimalMustBeInRange(1, 10)] public decimal Price { get; set; }
        [DecimalMustBeGreaterThanOrEqualTo(0.5)] public decimal? Rate { get; set; }
        [DoubleMustBeGreaterThanOrEqualTo(0)] public double D { get; set; }
        [DoubleMustBeInRange(0, 1)] public double? Fraction { get; set; }
        [IntMustBeLessThan(10)] public int N { get; set; }
        [IntMustBeLessThanOrEqualTo(10), IntMustBeGreaterThan(0)] public int? M { get; set; }
    }

    [Fact]
    public void NumericRules()
    {
        // Each value lies just outside its bound: Price 10.01 is above the inclusive 10, and N
        // equals the exclusive 10. M of 11 breaks only the upper rule. The later M of 0 breaks
        // only greater-than, since a Price of 1 and the remaining defaults all pass.
        var bad = new Numbers { Price = 10.01m, Rate = 0.4m, D = -0.1, Fraction = 2, N = 10, M = 11 };
        Assert.Equal(new[]
        {
            "Price must be between 1 and 10.",
            "Rate must be greater than or equal to 0.5.",
            "D must be greater than or equal to 0.",
            "Fraction must be between 0 and 1.",
            "N must be less than 10.",
            "M must be less than or equal to 10.",
        }, Messages(Validator<Numbers>.Instance.GetErrors(bad)));
        Assert.Empty(Validator<Numbers>.Instance.GetErrors(new Numbers { Price = 10, Rate = null, D = 0, Fraction = null, N = 9, M = 10 }));
        Assert.Equal("M must be greater than 0.", Assert.Single(Validator<Numbers>.Instance.GetErrors(new Numbers { Price = 1, M = 0 })).Message);
    }

    public class Formats
    {
        /// <summary>
        /// {0} in a custom message stands for the property name.
        /// </summary>
        [EmailAddress("{0} is not an email")] public string Email { get; set; }
        [MustBeValidUri(Schemes = "https")] public string Url { get; set; }
        [MustBeValidUri(ErrorMessage = "{0} bad", Schemes = "http; https")] public string Site { get; set; }
        [MustMatchRegex("^[A-Z]+$", "{0} upper only")] public string Code { get; set; }
        [MustMatchRegex("^[a-z]+$", RegexOptions.IgnoreCase, "{0} letters only")] public string Letters { get; set; }
        [MustBeValidFileName] public string File { get; set; }
        [MustBeValidPath] public string Path { get; set; }
    }

    [Fact]
    public void FormatRules()
    {
        // Url uses ftp, which the https-only scheme list rejects. File and Path each report the
        // offending character.
        var bad = new Formats { Email = "bad@", Url = "ftp://x", Site = "not a uri", Code = "ab", Letters = "a1", File = "a/b", Path = "a\0b" };
        Assert.Equal(new[]
        {
            "Email is not an email",
            "Url must be a URL.",
            "Site bad",
            "Code upper only",
            "Letters letters only",
            "File cannot contain the character '/'.",
            "Path cannot contain the character '\0'.",
        }, Messages(Validator<Formats>.Instance.GetErrors(bad)));
        var good = new Formats { Email = "a.b@example.com", Url = "https://x.org", Site = "http://y.org", Code = "AB", Letters = "aB", File = "a.txt", Path = "/tmp/a" };
        Assert.Empty(Validator<Formats>.Instance.GetErrors(good));
        // An address like a@b and one containing a space are both rejected.
        Assert.False(EmailAddressValidation.IsValidEmailAddress("a@b"));
        Assert.False(EmailAddressValidation.IsValidEmailAddress("a b@c.org"));
    }

    public class Line { public string Code { get; set; } }

    public class Basket
    {
        /// <summary>
        /// A null Choice fails MustBeSelected. An empty Tags list fails while a null Tags passes,
        /// but a null Lines fails.
        /// </summary>
        [MustBeSelected] public int? Choice { get; set; }
        [EnumerableCannotBeEmpty] public List<int> Tags { get; set; }
        [EnumerableCannotBeEmptyOrNull] public List<Line> Lines { get; set; }
    }

    /// <summary>
    /// A line code that differs only in letter case from another counts as a duplicate, and the
    /// message names the first spelling, A.
    /// </summary>
    class NoDuplicateCodes : NoDuplicatesRule<Basket, Line>
    {
        public NoDuplicateCodes() : base(b => b.Lines, l => l.Code) { }

        protected override ValidationError CreateValidationError(Basket entity, IList<string> duplicates) =>
            CreateValidationError(entity, "Duplicate: {0}", string.Join(",", duplicates));
    }

    [Fact]
    public void SelectionAndEnumerableRules()
    {
        Assert.Equal(new[] { "Choice must be selected.", "Tags cannot be empty.", "Lines cannot be empty." },
            Messages(Validator<Basket>.Instance.GetErrors(new Basket { Tags = new List<int>() })));
        Assert.Empty(Validator<Basket>.Instance.GetErrors(new Basket { Choice = 1, Lines = new List<Line> { new() } }));
        var basket = new Basket { Lines = new List<Line> { new() { Code = "A" }, new() { Code = "a" }, new() { Code = "b" } } };
        Assert.Equal("Duplicate: A", new NoDuplicateCodes().Validate(basket).Message);
        // MustBeSelected over the non-nullable decimal Total is refused at construction.
        Assert.Throws<InvalidOperationException>(() => new MustBeSelectedRule<Order>(o => o.Total));
    }

    public class Customer { [CannotBeEmpty] public string Name { get; set; } }

    public class Shop
    {
        [MustBeValid] public Customer Owner { get; set; }
        [MustAllBeValid] public List<Customer> Customers { get; set; }
        public string OwnerName { get; set; }
    }

    [Fact]
    public void NestedAndCompositeValidation()
    {
        // Propagation is registered on the shared Instance, so errors on Owner.Name are reported
        // again under OwnerName.
        Validator<Shop>.Instance.PropagateValidationErrors(s => s.OwnerName, s => s.Owner.Name);
        // The owner is invalid, and two of the three customers are invalid. Nested failures come
        // back as CompositeValidationError values that hold the inner errors, so the properties
        // reported are Owner, Customers and OwnerName.
        var shop = new Shop { Owner = new Customer(), Customers = new List<Customer> { new() { Name = "x" }, new(), new() } };
        var errors = Validator<Shop>.Instance.GetErrors(shop).ToList();
        Assert.Equal(new[] { "Owner", "Customers", "OwnerName" }, errors.Select(e => e.PropertyName));
        var owner = Assert.IsType<CompositeValidationError>(errors[0]);
        Assert.Equal("Name cannot be empty.", Assert.Single(owner.Errors).Message);
        Assert.Equal(2, ((CompositeValidationError)errors[1]).Errors.Count);
        Assert.Equal("Name cannot be empty.", errors[2].Message);
        // A null Customers list passes MustAllBeValid.
        Assert.Empty(Validator<Shop>.Instance.GetErrors(new Shop { Owner = new Customer { Name = "o" } }));
    }

    public class Period
    {
        /// <summary>
        /// Links can be declared from either side. Start lists the properties it affects, Length
        /// lists the one that affects it, and both feed GetAffectedPropertyNames.
        /// </summary>
        [AffectsValidationOf(nameof(End)), AffectsValidationOf(nameof(Length))] public int Start { get; set; }
        public int End { get; set; }
        [ValidationAffectedBy(nameof(End))] public int Length { get; set; }
    }

    [Fact]
    public void AffectedPropertyNames()
    {
        Assert.Equal(new[] { "End", "Length" }, Validator<Period>.Instance.GetAffectedPropertyNames("Start").OrderBy(n => n));
        Assert.Equal(new[] { "Length" }, Validator<Period>.Instance.GetAffectedPropertyNames("End"));
        Assert.Empty(Validator<Period>.Instance.GetAffectedPropertyNames("Unknown"));
    }

    /// <summary>
    /// The base class hands over the value as a nullable int. Odd values fail, and the message uses
    /// PropertyDescription, which the test expects to come from DisplayName.
    /// </summary>
    class EvenRule<T> : IntValidationRule<T>
    {
        public EvenRule(PropertyInfo property) : base(property) { }

        protected override ValidationError ValidateInt(T entity, int? value) =>
            value % 2 == 1 ? CreateValidationError(entity, "{0} must be even", PropertyDescription) : null;
    }

    /// <summary>
    /// The attribute only creates the rule, and the validator picks it up from the property like
    /// the built-in attributes.
    /// </summary>
    class EvenAttribute : PropertyValidationAttribute
    {
        public override ValidationRule<T> CreateValidationRule<T>(PropertyInfo property) => new EvenRule<T>(property);
    }

    public class Pair { [Even, DisplayName("Pair count")] public int Count { get; set; } public long Big { get; set; } }

    [Fact]
    public void CustomRuleAndAttribute()
    {
        Assert.Equal("Pair count must be even", Assert.Single(Validator<Pair>.Instance.GetErrors(new Pair { Count = 3 })).Message);
        Assert.Empty(Validator<Pair>.Instance.GetErrors(new Pair { Count = 4 }));
        // An int rule over a long property is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new IntMustBeLessThanRule<Pair>(PropertyNameHelper.GetPropertyInfo<Pair, long>(p => p.Big), 1));
    }

    [Fact]
    public void PropertyNamesFromExpressions()
    {
        // Names are read from lambda member accesses. IsFor matches an event's property name, and
        // an expression that is not a plain member access throws. ExtractMemberExpression returns
        // the last member access, whose owner is s.Owner.
        Assert.Equal("Age", PropertyNameHelper.GetPropertyName<Person>(p => p.Age));
        Assert.Equal(typeof(string), PropertyNameHelper.GetPropertyInfo<Person, string>(p => p.Name).PropertyType);
        Assert.True(new PropertyChangedEventArgs("Age").IsFor<Person>(p => p.Age));
        Assert.False(new PropertyChangedEventArgs("").IsFor<Person>(p => p.Age));
        Assert.Equal("Name", new Person().GetPropertyName(p => p.Name));
        Assert.Throws<ArgumentException>(() => PropertyNameHelper.GetPropertyName<Person>(p => p.Name.Length + 1));
        Expression<Func<Shop, object>> nested = s => s.Owner.Name;
        Assert.Equal("s.Owner", PropertyNameHelper.ExtractMemberExpression(nested).Expression.ToString());
    }
}
