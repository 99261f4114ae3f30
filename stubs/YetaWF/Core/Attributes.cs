// Stand-in for the host framework's model, data and controller attributes (YetaWF.Core.*), written from the module's calls.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;

namespace YetaWF.Core.Models.Attributes {

    [AttributeUsage(AttributeTargets.All)]
    public class CaptionAttribute : Attribute {
        public string Value { get; }
        public CaptionAttribute(string value) { Value = value; }
    }
    [AttributeUsage(AttributeTargets.All)]
    public class DescriptionAttribute : Attribute {
        public string Value { get; }
        public DescriptionAttribute(string value) { Value = value; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class UIHintAttribute : Attribute {
        public string Value { get; }
        public UIHintAttribute(string value) { Value = value; }
    }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public class CategoryAttribute : Attribute {
        public string Value { get; }
        public CategoryAttribute(string value) { Value = value; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class TextAboveAttribute : Attribute {
        public string Value { get; }
        public TextAboveAttribute(string value) { Value = value; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class TextBelowAttribute : Attribute {
        public string Value { get; }
        public TextBelowAttribute(string value) { Value = value; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class HelpLinkAttribute : Attribute {
        public string Value { get; }
        public HelpLinkAttribute(string value) { Value = value; }
    }
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)]
    public class DontSaveAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)]
    public class RequiresPageReloadAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)]
    public class SuppressEmptyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public class TrimAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class AdditionalMetadataAttribute : Attribute {
        public string Name { get; }
        public object Value { get; }
        public AdditionalMetadataAttribute(string name, object value) { Name = name; Value = value; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDescriptionAttribute : Attribute {
        public string Caption { get; }
        public string Description { get; }
        public EnumDescriptionAttribute(string caption, string description = null) { Caption = caption; Description = description; }
    }

    /// <summary>Shared helpers for the conditional attributes: reads a sibling property of the model.</summary>
    public static class ConditionSupport {
        public static object GetSibling(object container, string name) {
            PropertyInfo pi = container?.GetType().GetProperty(name);
            return pi?.GetValue(container);
        }
        public static bool IsSupplied(object value) {
            if (value == null) return false;
            if (value is string s) return !string.IsNullOrWhiteSpace(s);
            return true;
        }
        public static bool IsEmpty(object value) {
            if (value == null) return true;
            if (value is string s) return string.IsNullOrWhiteSpace(s);
            if (value is int i) return i == 0;
            if (value is System.Collections.ICollection c) return c.Count == 0;
            return false;
        }
        // Pairs of (property, value): all must match.
        public static bool AllMatch(object container, object[] pairs) {
            for (int i = 0; i + 1 < pairs.Length; i += 2) {
                object v = GetSibling(container, (string)pairs[i]);
                if (!Equals(v, pairs[i + 1]) && !(v != null && pairs[i + 1] != null && v.ToString() == pairs[i + 1].ToString()))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Captions here, and the error texts built from them below, are used exactly as written in
        /// English, while YetaWF passes such texts through its localization resources.
        /// </summary>
        public static string Caption(ValidationContext ctx) {
            if (ctx?.ObjectType == null || ctx.MemberName == null) return ctx?.DisplayName;
            PropertyInfo pi = ctx.ObjectType.GetProperty(ctx.MemberName);
            return pi?.GetCustomAttribute<CaptionAttribute>()?.Value ?? ctx.DisplayName;
        }
    }

    /// <summary>The property is processed (shown and validated) only while the named properties have the given values.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ProcessIfAttribute : Attribute {
        public object[] Pairs { get; }
        public bool Disable { get; set; } = true;
        public ProcessIfAttribute(string name, object value) { Pairs = new object[] { name, value }; }
        public ProcessIfAttribute(string name, object value, string name2, object value2) { Pairs = new object[] { name, value, name2, value2 }; }
        public bool Processed(object container) { return ConditionSupport.AllMatch(container, Pairs); }
    }
    /// <summary>The property is processed only while the named property has a value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ProcessIfSuppliedAttribute : Attribute {
        public string Name { get; }
        public bool Disable { get; set; } = true;
        public ProcessIfSuppliedAttribute(string name) { Name = name; }
        public bool Processed(object container) { return ConditionSupport.IsSupplied(ConditionSupport.GetSibling(container, Name)); }
    }
    /// <summary>The property is not shown while the named property has the given value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class SuppressIfAttribute : Attribute {
        public string Name { get; }
        public object Value { get; }
        public SuppressIfAttribute(string name, object value) { Name = name; Value = value; }
        public bool Suppressed(object container) { return ConditionSupport.AllMatch(container, new object[] { Name, Value }); }
    }

    public class RequiredAttribute : ValidationAttribute {
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (!ConditionSupport.IsEmpty(value) || value is int) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field is required", new[] { ctx.MemberName });
        }
    }
    /// <summary>Required while the named property has the given value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class RequiredIfAttribute : ValidationAttribute {
        public object[] Pairs { get; }
        public RequiredIfAttribute(string name, object value) { Pairs = new object[] { name, value }; }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (!ConditionSupport.AllMatch(ctx.ObjectInstance, Pairs) || ConditionSupport.IsSupplied(value)) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field is required", new[] { ctx.MemberName });
        }
    }
    /// <summary>Required while the named property has a value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class RequiredIfSuppliedAttribute : ValidationAttribute {
        public string Name { get; }
        public RequiredIfSuppliedAttribute(string name) { Name = name; }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (!ConditionSupport.IsSupplied(ConditionSupport.GetSibling(ctx.ObjectInstance, Name)) || ConditionSupport.IsSupplied(value)) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field is required", new[] { ctx.MemberName });
        }
    }
    /// <summary>A selection (non-zero/non-empty value) is required while the named property has the given value.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class SelectionRequiredIfAttribute : ValidationAttribute {
        public object[] Pairs { get; }
        public SelectionRequiredIfAttribute(string name, object value) { Pairs = new object[] { name, value }; }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (!ConditionSupport.AllMatch(ctx.ObjectInstance, Pairs) || !ConditionSupport.IsEmpty(value)) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field requires a selection", new[] { ctx.MemberName });
        }
    }
    public class StringLengthAttribute : ValidationAttribute {
        public int MaximumLength { get; }
        public StringLengthAttribute(int max) { MaximumLength = max; }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (MaximumLength == 0 || value is not string s || s.Length <= MaximumLength) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field can't be longer than {MaximumLength} characters", new[] { ctx.MemberName });
        }
    }
    public class RangeAttribute : ValidationAttribute {
        public double Minimum { get; }
        public double Maximum { get; }
        public RangeAttribute(int min, int max) { Minimum = min; Maximum = max; }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (value == null) return ValidationResult.Success;
            double d = Convert.ToDouble(value);
            if (d >= Minimum && d <= Maximum) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field must be between {Minimum} and {Maximum}", new[] { ctx.MemberName });
        }
    }
    public class TimeSpanRangeAttribute : ValidationAttribute {
        public TimeSpan Minimum { get; }
        public TimeSpan Maximum { get; }
        public TimeSpanRangeAttribute(string min, string max) { Minimum = TimeSpan.Parse(min); Maximum = TimeSpan.Parse(max); }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (value is not TimeSpan ts || (ts >= Minimum && ts <= Maximum)) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field must be between {Minimum} and {Maximum}", new[] { ctx.MemberName });
        }
    }
    /// <summary>The value must equal the named property's value.</summary>
    public class SameAsAttribute : ValidationAttribute {
        public string Name { get; }
        public SameAsAttribute(string name) { Name = name; }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (Equals(value, ConditionSupport.GetSibling(ctx.ObjectInstance, Name))) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The {ConditionSupport.Caption(ctx)} field doesn't match", new[] { ctx.MemberName });
        }
    }
    /// <summary>Validates a string against a regular expression; an empty value is valid.</summary>
    public class RegexValidationBaseAttribute : ValidationAttribute {
        public string Pattern { get; }
        public string Message { get; }
        public string MessageWithField { get; }
        public string MessageWithValue { get; }
        public RegexValidationBaseAttribute(string pattern, string message, string messageWithField, string messageWithValue) {
            ErrorMessage = message; Pattern = pattern; Message = message; MessageWithField = messageWithField; MessageWithValue = messageWithValue;
        }
        public override bool IsValid(object value) {
            if (value is not string s || string.IsNullOrWhiteSpace(s)) return true;
            return Regex.IsMatch(s, Pattern);
        }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (IsValid(value)) return ValidationResult.Success;
            return new ValidationResult(string.Format(MessageWithValue ?? Message, value), new[] { ctx.MemberName });
        }
    }
    public class EmailValidationAttribute : RegexValidationBaseAttribute {
        public EmailValidationAttribute() : base(@"^[A-Za-z0-9._%+\-']+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$",
            "The email address is invalid", "The email address (field '{0}') is invalid", "The email address '{0}' is invalid") { }
        public override bool IsValid(object value) {
            if (value is not string s || string.IsNullOrWhiteSpace(s)) return false;
            return Regex.IsMatch(s.Trim(), Pattern);
        }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (value is not string s || string.IsNullOrWhiteSpace(s) || IsValid(value)) return ValidationResult.Success;
            return new ValidationResult(string.Format(MessageWithValue, value), new[] { ctx.MemberName });
        }
    }
    public class UserNameValidationAttribute : RegexValidationBaseAttribute {
        public UserNameValidationAttribute() : base(@"^[A-Za-z0-9_.@\-]+$",
            "The user name is invalid", "The user name (field '{0}') is invalid", "The user name '{0}' is invalid - Only letters, digits and _ . @ - are allowed") { }
    }
    /// <summary>The value must name a folder that exists on this machine.</summary>
    public class FolderPathValidationAttribute : ValidationAttribute {
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (value is not string s || string.IsNullOrWhiteSpace(s) || Directory.Exists(s.Trim())) return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The folder '{s}' (field '{ConditionSupport.Caption(ctx)}') doesn't exist", new[] { ctx.MemberName });
        }
    }
    public class UrlValidationAttribute : ValidationAttribute {
        public enum SchemaEnum { NotSpecified = 0, Any = 1, Http = 2, Https = 3 }
        public SchemaEnum Schema { get; }
        public UrlTypeEnum UrlType { get; }
        public UrlValidationAttribute(SchemaEnum schema, UrlTypeEnum urlType) { Schema = schema; UrlType = urlType; }
        protected override ValidationResult IsValid(object value, ValidationContext ctx) {
            if (value is not string s || string.IsNullOrWhiteSpace(s)) return ValidationResult.Success;
            s = s.Trim();
            bool local = s.StartsWith("/") && !s.StartsWith("//");
            // Schema is stored but never checked, so any absolute http or https URL passes as
            // remote, while YetaWF's check also rejects a scheme that the Schema setting does not
            // allow.
            bool remote = Uri.TryCreate(s, UriKind.Absolute, out Uri uri) && (uri.Scheme == "http" || uri.Scheme == "https");
            if ((local && (UrlType & (UrlTypeEnum.Local | UrlTypeEnum.Popups)) != 0) || (remote && (UrlType & UrlTypeEnum.Remote) != 0))
                return ValidationResult.Success;
            return new ValidationResult(ErrorMessage ?? $"The URL '{s}' (field '{ConditionSupport.Caption(ctx)}') is invalid", new[] { ctx.MemberName });
        }
    }
}

namespace YetaWF.Core.Models {
    [Flags]
    public enum UrlTypeEnum { Local = 1, Remote = 2, Popups = 4, New = 8 }
}

namespace YetaWF.Core.DataProvider.Attributes {
    [AttributeUsage(AttributeTargets.Property)]
    public class Data_PrimaryKeyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)]
    public class Data_IdentityAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)]
    public class Data_NewValueAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)]
    public class Data_BinaryAttribute : Attribute { }
}
