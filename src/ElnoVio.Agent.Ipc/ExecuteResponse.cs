using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace ElnoVio.Agent.Ipc
{
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class ExecuteResponse : IMessage<ExecuteResponse>, IBufferMessage {
    private Google.Protobuf.UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageParser<ExecuteResponse> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor {
      get { return BridgeReflection.Descriptor.MessageTypes[3]; }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ExecuteResponse() {
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ExecuteResponse(ExecuteResponse other) : this() {
      success_ = other.success_;
      resultJson_ = other.resultJson_;
      errorMessage_ = other.errorMessage_;
      errorCode_ = other.errorCode_;
      durationMs_ = other.durationMs_;
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ExecuteResponse Clone() {
      return new ExecuteResponse(this);
    }

    /// <summary>Field number for the "success" field.</summary>
    public const int SuccessFieldNumber = 1;
    private bool success_;
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Success {
      get { return success_; }
      set {
        success_ = value;
      }
    }

    /// <summary>Field number for the "result_json" field.</summary>
    public const int ResultJsonFieldNumber = 2;
    private string resultJson_ = "";
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ResultJson {
      get { return resultJson_; }
      set {
        resultJson_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "error_message" field.</summary>
    public const int ErrorMessageFieldNumber = 3;
    private string errorMessage_ = "";
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ErrorMessage {
      get { return errorMessage_; }
      set {
        errorMessage_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "error_code" field.</summary>
    public const int ErrorCodeFieldNumber = 4;
    private string errorCode_ = "";
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ErrorCode {
      get { return errorCode_; }
      set {
        errorCode_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "duration_ms" field.</summary>
    public const int DurationMsFieldNumber = 5;
    private long durationMs_;
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long DurationMs {
      get { return durationMs_; }
      set {
        durationMs_ = value;
      }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ExecuteResponse);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ExecuteResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Success != other.Success) return false;
      if (ResultJson != other.ResultJson) return false;
      if (ErrorMessage != other.ErrorMessage) return false;
      if (ErrorCode != other.ErrorCode) return false;
      if (DurationMs != other.DurationMs) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (Success != false) hash ^= Success.GetHashCode();
      if (ResultJson.Length != 0) hash ^= ResultJson.GetHashCode();
      if (ErrorMessage.Length != 0) hash ^= ErrorMessage.GetHashCode();
      if (ErrorCode.Length != 0) hash ^= ErrorCode.GetHashCode();
      if (DurationMs != 0L) hash ^= DurationMs.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      if (Success != false) {
        output.WriteRawTag(8);
        output.WriteBool(Success);
      }
      if (ResultJson.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ResultJson);
      }
      if (ErrorMessage.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(ErrorMessage);
      }
      if (ErrorCode.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(ErrorCode);
      }
      if (DurationMs != 0L) {
        output.WriteRawTag(40);
        output.WriteInt64(DurationMs);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Success != false) {
        size += 1 + 1;
      }
      if (ResultJson.Length != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(ResultJson);
      }
      if (ErrorMessage.Length != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(ErrorMessage);
      }
      if (ErrorCode.Length != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(ErrorCode);
      }
      if (DurationMs != 0L) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt64Size(DurationMs);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ExecuteResponse other) {
      if (other == null) {
        return;
      }
      if (other.Success != false) {
        Success = other.Success;
      }
      if (other.ResultJson.Length != 0) {
        ResultJson = other.ResultJson;
      }
      if (other.ErrorMessage.Length != 0) {
        ErrorMessage = other.ErrorMessage;
      }
      if (other.ErrorCode.Length != 0) {
        ErrorCode = other.ErrorCode;
      }
      if (other.DurationMs != 0L) {
        DurationMs = other.DurationMs;
      }
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            Success = input.ReadBool();
            break;
          }
          case 18: {
            ResultJson = input.ReadString();
            break;
          }
          case 26: {
            ErrorMessage = input.ReadString();
            break;
          }
          case 34: {
            ErrorCode = input.ReadString();
            break;
          }
          case 40: {
            DurationMs = input.ReadInt64();
            break;
          }
        }
      }
    }

    private static readonly MessageParser<ExecuteResponse> _parser = new MessageParser<ExecuteResponse>(() => new ExecuteResponse());

  }
}
