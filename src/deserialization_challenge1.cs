using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace deserialization_challenge1
{
    [Serializable]
    public class DeserializationDataClass
    {
        public string DataString { get; set; }
        public int DataInt { get; set; }
    }

    sealed class DataClassBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type allowed = typeof(DeserializationDataClass);
            // Only the simple assembly name is compared, so version, culture and public key token
            // are ignored and files written by another build of this assembly still bind. A null
            // assembly name yields null here, which never equals the real name, so it is rejected.
            string simpleName = assemblyName == null ? null : new AssemblyName(assemblyName).Name;
            // Both the full type name and the assembly must match. Any other type named in the
            // stream falls through to the throw below, which aborts the whole Deserialize call.
            if (typeName == allowed.FullName && simpleName == allowed.Assembly.GetName().Name) {
                return allowed;
            }
            throw new SerializationException("Unexpected type in serialized data: " + typeName);
        }
    }

    class deserialization_challenge1
    {
        static void Main(string[] args)
        {
            Console.WriteLine("[+] .NET Deserialization Challenge 1");
            if (args.Length < 1) {
                PrintUsage();
                return;
            }

            // Each mode requires an exact argument count, counting the flag itself. For example,
            // "-s out.bin hello 5" gives 4 arguments.
            if ("-s" == args[0] && 4 == args.Length) {
                // Generate the object and serialize it to the file
                DeserializationDataClass dataClass = new DeserializationDataClass();
                dataClass.DataString = args[2];
                try {
                    // Any parse failure, including overflow past Int32 range or an empty string,
                    // ends the run before anything is written.
                    dataClass.DataInt = int.Parse(args[3]);
                } catch {
                    Console.WriteLine("[-] Failed to convert {0} to an Int", args[3]);
                    return;
                }
                SerializeData(dataClass, args[1]);
            } else if ("-d" == args[0] && 2 == args.Length) {
                // Read in the data from the file, and deserialize it.
                DeserializeData(args[1]);
            } else {
                // These are invalid arguments, so just print the usage.
                PrintUsage();
            }
            return;
        }

        static void PrintUsage()
        {
            Console.WriteLine("[-] Usage: {0}  -s", AppDomain.CurrentDomain.FriendlyName);
            Console.WriteLine("[-]        {0}  -s OUT_FILE DATA_STRING DATA_INT", AppDomain.CurrentDomain.FriendlyName);
            Console.WriteLine("[-]        {0}  -d INPUT_FILE", AppDomain.CurrentDomain.FriendlyName);
        }
        
        static void SerializeData(DeserializationDataClass dataClass, string filePath)
        {
            Console.WriteLine("[+] Serializing the object:");
            Console.WriteLine("[+]     String: {0}", dataClass.DataString);
            Console.WriteLine("[+]     Int: {0}", dataClass.DataInt);

            // Serialize the object to a byte array
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream rawData = new MemoryStream();
            formatter.Serialize(rawData, dataClass);

            // Write out the file
            Console.WriteLine("[+] Writing the object to {0}", filePath);
            // ToArray copies only the bytes actually written, not the stream's spare capacity.
            // WriteAllBytes creates the file or overwrites an existing one.
            File.WriteAllBytes(filePath, rawData.ToArray());
        }

        static void DeserializeData(string filePath)
        {
            // Read in the serialized bytes and deserialize them into an object
            if (!File.Exists(filePath)) {
                Console.WriteLine("[-] File {0} does not exist", filePath);
                return;
            }
            Console.WriteLine("[+] Reading object from {0}", filePath);
            // The whole file is read into memory before parsing.
            MemoryStream rawData = new MemoryStream(File.ReadAllBytes(filePath));
            Console.WriteLine("[+] Deserializing the object:");

            // Deserialize the object from the byte array
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Binder = new DataClassBinder();
            // The binder refuses every type other than DeserializationDataClass, but a root that is a
            // plain string or number needs no binding and fails the cast instead.
            DeserializationDataClass dataClass;
            try {
                dataClass = (DeserializationDataClass)formatter.Deserialize(rawData);
            } catch (Exception e) {
                Console.WriteLine("[-] Failed to deserialize {0}: {1}", filePath, e.Message);
                return;
            }

            // Print the data from the object
            Console.WriteLine("[+]     String: {0}", dataClass.DataString);
            Console.WriteLine("[+]     Int: {0}", dataClass.DataInt);
        }
    }
}
