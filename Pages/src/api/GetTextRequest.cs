using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace API {
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class GetTextRequest : pb::IMessage<GetTextRequest>
  #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
      , pb::IBufferMessage
  #endif
  {
    private static readonly pb::MessageParser<GetTextRequest> _parser = new pb::MessageParser<GetTextRequest>(() => new GetTextRequest());
    private pb::UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static pb::MessageParser<GetTextRequest> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::API.TICSProReflection.Descriptor.MessageTypes[21]; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public GetTextRequest() {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public GetTextRequest(GetTextRequest other) : this() {
      controlName_ = other.controlName_;
      indirectionKey_ = other.indirectionKey_;
      device_ = other.device_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public GetTextRequest Clone() {
      return new GetTextRequest(this);
    }

    /// <summary>Field number for the "controlName" field.</summary>
    public const int ControlNameFieldNumber = 1;
    private string controlName_ = "";

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string ControlName {
      get { return controlName_; }
      set {
        controlName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "indirectionKey" field.</summary>
    public const int IndirectionKeyFieldNumber = 2;
    private readonly static string IndirectionKeyDefaultValue = "";

    private string indirectionKey_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string IndirectionKey {
      get { return indirectionKey_ ?? IndirectionKeyDefaultValue; }
      set {
        indirectionKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "indirectionKey" field is set</summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasIndirectionKey {
      get { return indirectionKey_ != null; }
    }
    /// <summary>Clears the value of the "indirectionKey" field</summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearIndirectionKey() {
      indirectionKey_ = null;
    }

    /// <summary>Field number for the "device" field.</summary>
    public const int DeviceFieldNumber = 3;
    private readonly static string DeviceDefaultValue = "";

    private string device_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string Device {
      get { return device_ ?? DeviceDefaultValue; }
      set {
        device_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "device" field is set</summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool HasDevice {
      get { return device_ != null; }
    }
    /// <summary>Clears the value of the "device" field</summary>
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void ClearDevice() {
      device_ = null;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GetTextRequest);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(GetTextRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (ControlName != other.ControlName) return false;
      if (IndirectionKey != other.IndirectionKey) return false;
      if (Device != other.Device) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (ControlName.Length != 0) hash ^= ControlName.GetHashCode();
      if (HasIndirectionKey) hash ^= IndirectionKey.GetHashCode();
      if (HasDevice) hash ^= Device.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (ControlName.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ControlName);
      }
      if (HasIndirectionKey) {
        output.WriteRawTag(18);
        output.WriteString(IndirectionKey);
      }
      if (HasDevice) {
        output.WriteRawTag(26);
        output.WriteString(Device);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    #endif

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (ControlName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ControlName);
      }
      if (HasIndirectionKey) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(IndirectionKey);
      }
      if (HasDevice) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Device);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(GetTextRequest other) {
      if (other == null) {
        return;
      }
      if (other.ControlName.Length != 0) {
        ControlName = other.ControlName;
      }
      if (other.HasIndirectionKey) {
        IndirectionKey = other.IndirectionKey;
      }
      if (other.HasDevice) {
        Device = other.Device;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    #if !GOOGLE_PROTOBUF_REFSTRUCT_COMPATIBILITY_MODE
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            ControlName = input.ReadString();
            break;
          }
          case 18: {
            IndirectionKey = input.ReadString();
            break;
          }
          case 26: {
            Device = input.ReadString();
            break;
          }
        }
      }
    }
    #endif

  }

}

#endregion Designer generated code
