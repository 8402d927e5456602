using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace ElnoVio.Agent.Ipc
{
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class ExecuteRequest : IMessage<ExecuteRequest>, IBufferMessage {
    private Google.Protobuf.UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageParser<ExecuteRequest> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor {
      get { return BridgeReflection.Descriptor.MessageTypes[2]; }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ExecuteRequest() {
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ExecuteRequest(ExecuteRequest other) : this() {
      jobId_ = other.jobId_;
      action_ = other.action_;
      payloadJson_ = other.payloadJson_;
      timeoutSeconds_ = other.timeoutSeconds_;
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ExecuteRequest Clone() {
      return new ExecuteRequest(this);
    }

    /// <summary>Field number for the "job_id" field.</summary>
    public const int JobIdFieldNumber = 1;
    private string jobId_ = "";
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string JobId {
      get { return jobId_; }
      set {
        jobId_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "action" field.</summary>
    public const int ActionFieldNumber = 2;
    private string action_ = "";
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Action {
      get { return action_; }
      set {
        action_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "payload_json" field.</summary>
    public const int PayloadJsonFieldNumber = 3;
    private string payloadJson_ = "";
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string PayloadJson {
      get { return payloadJson_; }
      set {
        payloadJson_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "timeout_seconds" field.</summary>
    public const int TimeoutSecondsFieldNumber = 4;
    private int timeoutSeconds_;
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TimeoutSeconds {
      get { return timeoutSeconds_; }
      set {
        timeoutSeconds_ = value;
      }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ExecuteRequest);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ExecuteRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (JobId != other.JobId) return false;
      if (Action != other.Action) return false;
      if (PayloadJson != other.PayloadJson) return false;
      if (TimeoutSeconds != other.TimeoutSeconds) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (JobId.Length != 0) hash ^= JobId.GetHashCode();
      if (Action.Length != 0) hash ^= Action.GetHashCode();
      if (PayloadJson.Length != 0) hash ^= PayloadJson.GetHashCode();
      if (TimeoutSeconds != 0) hash ^= TimeoutSeconds.GetHashCode();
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
      if (JobId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(JobId);
      }
      if (Action.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Action);
      }
      if (PayloadJson.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(PayloadJson);
      }
      if (TimeoutSeconds != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(TimeoutSeconds);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (JobId.Length != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(JobId);
      }
      if (Action.Length != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Action);
      }
      if (PayloadJson.Length != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(PayloadJson);
      }
      if (TimeoutSeconds != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(TimeoutSeconds);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ExecuteRequest other) {
      if (other == null) {
        return;
      }
      if (other.JobId.Length != 0) {
        JobId = other.JobId;
      }
      if (other.Action.Length != 0) {
        Action = other.Action;
      }
      if (other.PayloadJson.Length != 0) {
        PayloadJson = other.PayloadJson;
      }
      if (other.TimeoutSeconds != 0) {
        TimeoutSeconds = other.TimeoutSeconds;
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
          case 10: {
            JobId = input.ReadString();
            break;
          }
          case 18: {
            Action = input.ReadString();
            break;
          }
          case 26: {
            PayloadJson = input.ReadString();
            break;
          }
          case 32: {
            TimeoutSeconds = input.ReadInt32();
            break;
          }
        }
      }
    }

    private static readonly MessageParser<ExecuteRequest> _parser = new MessageParser<ExecuteRequest>(() => new ExecuteRequest());

  }
}
