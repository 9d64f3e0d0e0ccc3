/*
 * Holds one set of logging options as a protobuf message: an optional session ID, a custom ID and
 * a custom log path, four integer limits on log files, and three on/off flags. Data enters through
 * the static Parser or MergeFrom, which read tags in a loop and pass each value to the matching
 * property setter. It leaves through WriteTo and CalculateSize, which walk the fields in the same
 * order and skip every field still at its default. SessionID alone tracks presence through a null
 * backing field; every other field counts as absent when it is empty, zero or false. Tags that no
 * case matches are kept in _unknownFields, so they can be written back out unchanged.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace API {

  #region Messages
  /// <summary>
  /// Makes the debugger show the ToString JSON text without surrounding quotes.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class LogOptionsMessage : pb::IMessage<LogOptionsMessage>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory supplies an empty instance for each parse.
    /// </summary>
    private static readonly pb::MessageParser<LogOptionsMessage> _parser = new pb::MessageParser<LogOptionsMessage>(() => new LogOptionsMessage());
    /// <summary>
    /// Stays null until a merge meets an unrecognised tag or copies unknown fields from another
    /// message; every method below checks for null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Value the SessionID getter returns while sessionID_ is null.
    /// </summary>
    private static readonly string SessionIDDefaultValue = "";
    /// <summary>
    /// Has no initializer, so null means "not set", unlike the string fields below that start as
    /// empty strings.
    /// </summary>
    private string sessionID_;
    private string customID_ = "";
    private string customLogPath_ = "";
    /// <summary>
    /// The int and bool fields start at 0 and false, which the writer treats as absent.
    /// </summary>
    private int maxLogFileSize_;
    private int maxLogRotationCount_;
    private int maxLogDirectorySize_;
    private int maxLogFileAge_;
    private bool useCustomID_;
    private bool showCustomIDInTitle_;
    private bool useCustomLogPath_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public static pb::MessageParser<LogOptionsMessage> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public static pbr::MessageDescriptor Descriptor {
      // Returns the entry at position 42 in the message type list of TICSProReflection.Descriptor;
      // the explicit interface member below returns the same object.
      get { return global::API.TICSProReflection.Descriptor.MessageTypes[42]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public LogOptionsMessage() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public LogOptionsMessage(LogOptionsMessage other) : this() {
      // Copies the backing field instead of the property, so a null (unset) session ID stays unset
      // in the copy.
      sessionID_ = other.sessionID_;
      customID_ = other.customID_;
      customLogPath_ = other.customLogPath_;
      maxLogFileSize_ = other.maxLogFileSize_;
      maxLogRotationCount_ = other.maxLogRotationCount_;
      maxLogDirectorySize_ = other.maxLogDirectorySize_;
      maxLogFileAge_ = other.maxLogFileAge_;
      useCustomID_ = other.useCustomID_;
      showCustomIDInTitle_ = other.showCustomIDInTitle_;
      useCustomLogPath_ = other.useCustomLogPath_;
      // Clones the unknown-field set, so later merges into either message do not change the other.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public LogOptionsMessage Clone() {
      // A deep copy through the copy constructor.
      return new LogOptionsMessage(this);
    }

    /// <summary>Field number for the "sessionID" field.</summary>
    public const int SessionIDFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public string SessionID {
      // Never returns null: an unset value reads as the empty string, so HasSessionID is the only
      // way to tell "unset" from "set to empty".
      get { return sessionID_ ?? SessionIDDefaultValue; }
      set {
        // CheckNotNull throws on null, so ClearSessionID is the only way to make the field unset
        // again.
        sessionID_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "sessionID" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public bool HasSessionID {
      // True even when the value is the empty string, which is why such a value is still written.
      get { return sessionID_ != null; }
    }
    /// <summary>Clears the value of the "sessionID" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public void ClearSessionID() {
      // After this, HasSessionID is false and the getter returns SessionIDDefaultValue.
      sessionID_ = null;
    }

    /// <summary>Field number for the "customID" field.</summary>
    public const int CustomIDFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public string CustomID {
      get { return customID_; }
      set {
        // Null is rejected; an empty string is allowed but is treated as absent when writing,
        // hashing and merging.
        customID_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "customLogPath" field.</summary>
    public const int CustomLogPathFieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public string CustomLogPath {
      get { return customLogPath_; }
      set {
        // Same null rule as CustomID.
        customLogPath_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "maxLogFileSize" field.</summary>
    public const int MaxLogFileSizeFieldNumber = 4;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public int MaxLogFileSize {
      get { return maxLogFileSize_; }
      set {
        // No range check: any int, negative ones included, is stored and written.
        maxLogFileSize_ = value;
      }
    }

    /// <summary>Field number for the "maxLogRotationCount" field.</summary>
    public const int MaxLogRotationCountFieldNumber = 5;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public int MaxLogRotationCount {
      get { return maxLogRotationCount_; }
      set {
        maxLogRotationCount_ = value;
      }
    }

    /// <summary>Field number for the "maxLogDirectorySize" field.</summary>
    public const int MaxLogDirectorySizeFieldNumber = 6;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public int MaxLogDirectorySize {
      get { return maxLogDirectorySize_; }
      set {
        maxLogDirectorySize_ = value;
      }
    }

    /// <summary>Field number for the "maxLogFileAge" field.</summary>
    public const int MaxLogFileAgeFieldNumber = 7;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public int MaxLogFileAge {
      get { return maxLogFileAge_; }
      set {
        maxLogFileAge_ = value;
      }
    }

    /// <summary>Field number for the "useCustomID" field.</summary>
    public const int UseCustomIDFieldNumber = 8;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public bool UseCustomID {
      get { return useCustomID_; }
      set {
        // False is the default and is left out when writing.
        useCustomID_ = value;
      }
    }

    /// <summary>Field number for the "showCustomIDInTitle" field.</summary>
    public const int ShowCustomIDInTitleFieldNumber = 9;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public bool ShowCustomIDInTitle {
      get { return showCustomIDInTitle_; }
      set {
        showCustomIDInTitle_ = value;
      }
    }

    /// <summary>Field number for the "useCustomLogPath" field.</summary>
    public const int UseCustomLogPathFieldNumber = 10;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public bool UseCustomLogPath {
      get { return useCustomLogPath_; }
      set {
        useCustomLogPath_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public override bool Equals(object other) {
      // A non-LogOptionsMessage argument becomes null through the cast, and the typed overload
      // then returns false.
      return Equals(other as LogOptionsMessage);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public bool Equals(LogOptionsMessage other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares through the getter, so an unset SessionID and one set to the empty string are
      // equal here.
      if (SessionID != other.SessionID) return false;
      if (CustomID != other.CustomID) return false;
      if (CustomLogPath != other.CustomLogPath) return false;
      if (MaxLogFileSize != other.MaxLogFileSize) return false;
      if (MaxLogRotationCount != other.MaxLogRotationCount) return false;
      if (MaxLogDirectorySize != other.MaxLogDirectorySize) return false;
      if (MaxLogFileAge != other.MaxLogFileAge) return false;
      if (UseCustomID != other.UseCustomID) return false;
      if (ShowCustomIDInTitle != other.ShowCustomIDInTitle) return false;
      if (UseCustomLogPath != other.UseCustomLogPath) return false;
      // The static object.Equals returns true when both sets are null, and otherwise defers to the
      // set's own Equals.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only fields that are not at their default.
      int hash = 1;
      // Uses HasSessionID rather than a length test, matching how the writer treats this field.
      if (HasSessionID) hash ^= SessionID.GetHashCode();
      if (CustomID.Length != 0) hash ^= CustomID.GetHashCode();
      if (CustomLogPath.Length != 0) hash ^= CustomLogPath.GetHashCode();
      if (MaxLogFileSize != 0) hash ^= MaxLogFileSize.GetHashCode();
      if (MaxLogRotationCount != 0) hash ^= MaxLogRotationCount.GetHashCode();
      if (MaxLogDirectorySize != 0) hash ^= MaxLogDirectorySize.GetHashCode();
      if (MaxLogFileAge != 0) hash ^= MaxLogFileAge.GetHashCode();
      if (UseCustomID != false) hash ^= UseCustomID.GetHashCode();
      if (ShowCustomIDInTitle != false) hash ^= ShowCustomIDInTitle.GetHashCode();
      if (UseCustomLogPath != false) hash ^= UseCustomLogPath.GetHashCode();
      // Unknown fields add to the hash, so two messages with the same known values can hash
      // differently.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public override string ToString() {
      // Produces JSON text meant for diagnostics, not for parsing back.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the message to the buffer writer, which calls InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is field 1 shifted left three bits with wire type 2 (length-delimited); written
      // whenever the field is set, even to an empty string.
      if (HasSessionID) {
        output.WriteRawTag(10);
        output.WriteString(SessionID);
      }
      // Tag 18 is field 2, length-delimited; skipped when empty, so an empty CustomID never
      // reaches the wire.
      if (CustomID.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(CustomID);
      }
      if (CustomLogPath.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(CustomLogPath);
      }
      // Tag 32 is field 4 with wire type 0 (varint); a zero value is not written.
      if (MaxLogFileSize != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(MaxLogFileSize);
      }
      if (MaxLogRotationCount != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(MaxLogRotationCount);
      }
      if (MaxLogDirectorySize != 0) {
        output.WriteRawTag(48);
        output.WriteInt32(MaxLogDirectorySize);
      }
      if (MaxLogFileAge != 0) {
        output.WriteRawTag(56);
        output.WriteInt32(MaxLogFileAge);
      }
      // Tag 64 is field 8 as a varint; only true is written, as a single byte.
      if (UseCustomID != false) {
        output.WriteRawTag(64);
        output.WriteBool(UseCustomID);
      }
      if (ShowCustomIDInTitle != false) {
        output.WriteRawTag(72);
        output.WriteBool(ShowCustomIDInTitle);
      }
      if (UseCustomLogPath != false) {
        output.WriteRawTag(80);
        output.WriteBool(UseCustomLogPath);
      }
      // Unknown fields go after all known fields, so parse and re-write keeps them.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public int CalculateSize() {
      // Must skip exactly the same defaults as InternalWriteTo, so the size matches the bytes
      // written.
      int size = 0;
      if (HasSessionID) {
        // The leading 1 is the one-byte tag, since every field number here is below 16;
        // ComputeStringSize adds the length prefix and the UTF-8 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SessionID);
      }
      if (CustomID.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CustomID);
      }
      if (CustomLogPath.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CustomLogPath);
      }
      if (MaxLogFileSize != 0) {
        // Example: MaxLogFileSize 300 needs a two-byte varint, so this adds 1 + 2 = 3; a negative
        // value takes 10 bytes because int32 is sign-extended.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxLogFileSize);
      }
      if (MaxLogRotationCount != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxLogRotationCount);
      }
      if (MaxLogDirectorySize != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxLogDirectorySize);
      }
      if (MaxLogFileAge != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxLogFileAge);
      }
      if (UseCustomID != false) {
        // One tag byte plus one byte for the true value.
        size += 1 + 1;
      }
      if (ShowCustomIDInTitle != false) {
        size += 1 + 1;
      }
      if (UseCustomLogPath != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public void MergeFrom(LogOptionsMessage other) {
      // A null source leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Copied whenever the source has the field set, even to an empty string.
      if (other.HasSessionID) {
        SessionID = other.SessionID;
      }
      // A default value in the source never overwrites: if ours is "a" and the source's is "",
      // ours stays "a", so a merge cannot reset a field.
      if (other.CustomID.Length != 0) {
        CustomID = other.CustomID;
      }
      if (other.CustomLogPath.Length != 0) {
        CustomLogPath = other.CustomLogPath;
      }
      // Same rule for numbers: a source value of 0 keeps the current value.
      if (other.MaxLogFileSize != 0) {
        MaxLogFileSize = other.MaxLogFileSize;
      }
      if (other.MaxLogRotationCount != 0) {
        MaxLogRotationCount = other.MaxLogRotationCount;
      }
      if (other.MaxLogDirectorySize != 0) {
        MaxLogDirectorySize = other.MaxLogDirectorySize;
      }
      if (other.MaxLogFileAge != 0) {
        MaxLogFileAge = other.MaxLogFileAge;
      }
      // A false in the source cannot turn off a true flag here.
      if (other.UseCustomID != false) {
        UseCustomID = other.UseCustomID;
      }
      if (other.ShowCustomIDInTitle != false) {
        ShowCustomIDInTitle = other.ShowCustomIDInTitle;
      }
      if (other.UseCustomLogPath != false) {
        UseCustomLogPath = other.UseCustomLogPath;
      }
      // Combines both unknown-field sets; the result is null only if both were null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    public void MergeFrom(pb::CodedInputStream input) {
      // Hands parsing to the buffer reader, which calls InternalMergeFrom below.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", ""+pb::ProtocVersion.Version+"")]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 ends a group; returning here stops this message's parse at that point.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Gets any tag with no case below, including a known field number sent with a
            // different wire type, such as tag 8 (field 1 as a varint).
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Goes through the setter, so a repeated field overwrites: the last occurrence in the
            // input wins.
            SessionID = input.ReadString();
            break;
          }
          case 18: {
            CustomID = input.ReadString();
            break;
          }
          case 26: {
            CustomLogPath = input.ReadString();
            break;
          }
          case 32: {
            // Reads a varint into a 32-bit int; values outside the int range in the input are cut
            // to 32 bits.
            MaxLogFileSize = input.ReadInt32();
            break;
          }
          case 40: {
            MaxLogRotationCount = input.ReadInt32();
            break;
          }
          case 48: {
            MaxLogDirectorySize = input.ReadInt32();
            break;
          }
          case 56: {
            MaxLogFileAge = input.ReadInt32();
            break;
          }
          case 64: {
            // Any nonzero varint reads as true.
            UseCustomID = input.ReadBool();
            break;
          }
          case 72: {
            ShowCustomIDInTitle = input.ReadBool();
            break;
          }
          case 80: {
            // The last case is field 10; any higher field number goes to the default branch.
            UseCustomLogPath = input.ReadBool();
            break;
          }
        }
      }
    }
  }
  #endregion
  #region Designer generated code

}
#endregion Designer generated code
