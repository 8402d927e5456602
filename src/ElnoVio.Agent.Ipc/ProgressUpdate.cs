using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace ElnoVio.Agent.Ipc
{
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class ProgressUpdate : IMessage<ProgressUpdate>, IBufferMessage {
    private Google.Protobuf.UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageParser<ProgressUpdate> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor {
      get { return BridgeReflection.Descriptor.MessageTypes[4]; }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ProgressUpdate() {
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ProgressUpdate(ProgressUpdate other) : this() {
      jobId_ = other.jobId_;
      percent_ = other.percent_;
      message_ = other.message_;
      isFinal_ = other.isFinal_;
      finalResult_ = other.finalResult_ != null ? other.finalResult_.Clone() : null;
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ProgressUpdate Clone() {
      return new ProgressUpdate(this);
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

    /// <summary>Field number for the "percent" field.</summary>
    public const int PercentFieldNumber = 2;
    private double percent_;
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Percent {
      get { return percent_; }
      set {
        percent_ = value;
      }
    }

    /// <summary>Field number for the "message" field.</summary>
    public const int MessageFieldNumber = 3;
    private string message_ = "";
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Message {
      get { return message_; }
      set {
        message_ = ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "is_final" field.</summary>
    public const int IsFinalFieldNumber = 4;
    private bool isFinal_;
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool IsFinal {
      get { return isFinal_; }
      set {
        isFinal_ = value;
      }
    }

    /// <summary>Field number for the "final_result" field.</summary>
    public const int FinalResultFieldNumber = 5;
    private ExecuteResponse finalResult_;
    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ExecuteResponse FinalResult {
      get { return finalResult_; }
      set {
        finalResult_ = value;
      }
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ProgressUpdate);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ProgressUpdate other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (JobId != other.JobId) return false;
      if (!Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Percent, other.Percent)) return false;
      if (Message != other.Message) return false;
      if (IsFinal != other.IsFinal) return false;
      if (!object.Equals(FinalResult, other.FinalResult)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (JobId.Length != 0) hash ^= JobId.GetHashCode();
      if (Percent != 0D) hash ^= Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Percent);
      if (Message.Length != 0) hash ^= Message.GetHashCode();
      if (IsFinal != false) hash ^= IsFinal.GetHashCode();
      if (finalResult_ != null) hash ^= FinalResult.GetHashCode();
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
      if (Percent != 0D) {
        output.WriteRawTag(17);
        output.WriteDouble(Percent);
      }
      if (Message.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Message);
      }
      if (IsFinal != false) {
        output.WriteRawTag(32);
        output.WriteBool(IsFinal);
      }
      if (finalResult_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(FinalResult);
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
      if (Percent != 0D) {
        size += 1 + 8;
      }
      if (Message.Length != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Message);
      }
      if (IsFinal != false) {
        size += 1 + 1;
      }
      if (finalResult_ != null) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeMessageSize(FinalResult);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ProgressUpdate other) {
      if (other == null) {
        return;
      }
      if (other.JobId.Length != 0) {
        JobId = other.JobId;
      }
      if (other.Percent != 0D) {
        Percent = other.Percent;
      }
      if (other.Message.Length != 0) {
        Message = other.Message;
      }
      if (other.IsFinal != false) {
        IsFinal = other.IsFinal;
      }
      if (other.finalResult_ != null) {
        if (finalResult_ == null) {
          FinalResult = new ExecuteResponse();
        }
        FinalResult.MergeFrom(other.FinalResult);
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
          case 17: {
            Percent = input.ReadDouble();
            break;
          }
          case 26: {
            Message = input.ReadString();
            break;
          }
          case 32: {
            IsFinal = input.ReadBool();
            break;
          }
          case 42: {
            if (finalResult_ == null) {
              FinalResult = new ExecuteResponse();
            }
            input.ReadMessage(FinalResult);
            break;
          }
        }
      }
    }

    private static readonly MessageParser<ProgressUpdate> _parser = new MessageParser<ProgressUpdate>(() => new ProgressUpdate());

  }
}
