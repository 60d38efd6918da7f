using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace deserialization_challenge1.Tests
{
    // Same fields as DeserializationDataClass; written under its own names, or under those NameBinder gives.
    [Serializable]
    public class LookAlike
    {
        public string DataString { get; set; }
        public int DataInt { get; set; }
    }

    /// <summary>
    /// Rewrites the assembly and type names written into the stream, so a LookAlike can claim to be
    /// another type. It is used only for writing, so reading through it throws.
    /// </summary>
    sealed class NameBinder : SerializationBinder
    {
        public string Assembly;
        public string Type;

        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = Assembly;
            typeName = Type;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            throw new NotSupportedException();
        }
    }

    public class ProgramTests : IDisposable
    {
        static readonly Assembly Program = typeof(DeserializationDataClass).Assembly;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp directory,
        /// and Dispose removes it with its contents.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            // Console.Out is restored in finally so that an entry point that throws does not leave
            // later tests writing into this capture.
            TextWriter original = Console.Out;
            Console.SetOut(output);
            try {
                // The args array is wrapped in object[] so that it reaches Main as its single
                // string[] parameter.
                Program.EntryPoint.Invoke(null, new object[] { args });
            } finally {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void SerializeThenDeserializeGivesValuesBack()
        {
            string file = Path.Combine(dir, "out.bin");
            Run("-s", file, "hello world", "42");
            string output = Run("-d", file);
            Assert.Contains("[+]     String: hello world", output);
            Assert.Contains("[+]     Int: 42", output);
        }

        [Theory]
        [InlineData(new object[] { new string[0] })]
        [InlineData(new object[] { new[] { "-s", "out.bin", "hello" } })]
        public void WrongCallPrintsUsage(string[] args)
        {
            Assert.Contains("-d INPUT_FILE", Run(args));
        }

        [Fact]
        public void NonIntegerDataIntWritesNoFile()
        {
            string file = Path.Combine(dir, "out.bin");
            Assert.Contains("[-] Failed to convert 12abc to an Int", Run("-s", file, "hello", "12abc"));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MissingInputFileIsReported()
        {
            string file = Path.Combine(dir, "missing.bin");
            Assert.Contains("[-] File " + file + " does not exist", Run("-d", file));
        }

        [Theory]
        [InlineData(null, null, false)]
        [InlineData("Other", "deserialization_challenge1.DeserializationDataClass", false)]
        [InlineData("deserialization_challenge1, Version=9.9.9.9, Culture=neutral, PublicKeyToken=null", "deserialization_challenge1.DeserializationDataClass", true)]
        public void BinderLetsInOnlyTheDataClassOfThisProgram(string assemblyName, string typeName, bool letIn)
        {
            string file = Path.Combine(dir, "in.bin");
            BinaryFormatter formatter = new BinaryFormatter();
            // Without a binder the stream names LookAlike from the test assembly, which must be
            // rejected.
            if (typeName != null) {
                formatter.Binder = new NameBinder { Assembly = assemblyName, Type = typeName };
            }
            using (FileStream stream = File.Create(file)) {
                formatter.Serialize(stream, new LookAlike { DataString = "x", DataInt = 7 });
            }
            if (letIn) {
                Assert.Contains("[+]     Int: 7", Run("-d", file));
            } else {
                Assert.Contains("[-] Failed to deserialize " + file + ": Unexpected type", Run("-d", file));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("hello")]
        public void UnreadableInputFileIsReported(string root)
        {
            string file = Path.Combine(dir, "in.bin");
            using (FileStream stream = File.Create(file)) {
                // A null root leaves the file empty, while "hello" writes a valid stream whose
                // root type is wrong.
                if (root != null) {
                    new BinaryFormatter().Serialize(stream, root);
                }
            }
            Assert.Contains("[-] Failed to deserialize " + file, Run("-d", file));
        }
    }
}
