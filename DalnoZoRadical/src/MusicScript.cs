/*
 * Holds the whole binary image and moves it between a file and the object graph. The file is a
 * 32-bit reference count, that many 32-bit slot addresses, a 32-bit data size in bits, and then
 * the data bytes; every address inside is in bits. Load reads the table and then loads the project
 * at address 0, which pulls in everything reachable from it. UpdateData lays the graph out anew
 * from address 0 into a fresh stream and writes it, and Save then emits the new table and data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalnoZo.Radical {
    public partial class MusicScript {
        // Constants

        const uint NullAddress = 0xFFFFFFFF;

        // Utilities

        static uint BitsToBytes(uint Bits) {
            // Addresses and sizes are kept in bits but the stream works in bytes, so only whole
            // bytes are accepted: 40 gives 5, while 36 throws.
            if (Bits % 8 != 0) {
                throw new ArgumentOutOfRangeException("Bits");
            }

            return Bits / 8;
        }

        static byte[] ReadStringBytes(BinaryReader Reader) {
            List<byte> Bytes = new List<byte>();

            while (true) {
                byte Byte = Reader.ReadByte();

                // A missing terminator makes ReadByte throw EndOfStreamException at the end of the
                // stream.
                if (Byte == 0) {
                    break;
                }

                Bytes.Add(Byte);
            }

            return Bytes.ToArray();
        }

        static string ReadString(BinaryReader Reader) {
            return Encoding.ASCII.GetString(ReadStringBytes(Reader));
        }

        static int GetStringByteCount(string String) {
            // The extra byte counts the zero terminator.
            return Encoding.ASCII.GetByteCount(String) + 1;
        }

        static byte[] GetStringBytes(string String) {
            byte[] Bytes = Encoding.ASCII.GetBytes(String);
            // Array.Resize fills the new last byte with zero, which serves as the terminator.
            Array.Resize(ref Bytes, Bytes.Length + 1);
            return Bytes;
        }

        // Members

        MemoryStream DataStream;
        BinaryReader DataReader;
        BinaryWriter DataWriter;

        /// <summary>
        /// Every entry in order, including repeated slot addresses; Save writes this list.
        /// </summary>
        List<Reference> References = new List<Reference>();
        /// <summary>
        /// Holds only the first entry for each slot address; loading uses it to bind slots.
        /// </summary>
        Dictionary<uint, Reference> ReferencesByAddress = new Dictionary<uint, Reference>();

        /// <summary>
        /// Interfaces recorded during layout, which UpdateData writes in this order.
        /// </summary>
        public List<Interface> NewInterfaces = new List<Interface>();
        /// <summary>
        /// The next free bit address during layout.
        /// </summary>
        uint NextAddress;

        /// <summary>
        /// One Value per address, so that views of the same address share it.
        /// </summary>
        Dictionary<uint, Value> ValuesByAddress = new Dictionary<uint, Value>();
        /// <summary>
        /// Every Value that Load read or UpdateData laid out, so that the next UpdateData can
        /// reset its address.
        /// </summary>
        List<Value> Values = new List<Value>();

        public ProjectBlock Project;

        // Methods

        void Seek(uint Position) {
            DataStream.Seek(BitsToBytes(Position), SeekOrigin.Begin);
        }

        Value GetValue(uint Address) {
            Value Value;
            if (!ValuesByAddress.TryGetValue(Address, out Value)) {
                Value = new Value(this, Address);
                ValuesByAddress.Add(Value.Address, Value);
                Values.Add(Value);
            }

            return Value;
        }

        /// <summary>
        /// Every entry goes into the list, but the index keeps only the first one for each address.
        /// </summary>
        void AddReference(Reference Reference) {
            References.Add(Reference);

            Reference OtherReference;
            if (ReferencesByAddress.TryGetValue(Reference.Address, out OtherReference)) {
                return;
            }

            ReferencesByAddress.Add(Reference.Address, Reference);
        }

        void AddReference(BaseReferenceInterface Interface) {
            // Empty slots get no table entry.
            if (Interface.GetTarget() == null) {
                return;
            }

            // This will get assigned a target address later.
            Reference Reference = new Reference(Interface.Address);
            AddReference(Reference);

            // Binding copies the slot's current target address into the entry.
            Reference.Set(Interface);
        }

        void AddNewInterface(Interface Interface) {
            // Records the interface and places it at the next free address.
            NewInterfaces.Add(Interface);
            SetAddress(Interface);
        }

        void Load() {
            // Loading the project loads everything reachable from it. Slots listed in the table
            // but never bound during that walk still hold NullAddress, so their targets are read
            // straight from the data.
            Project = GetValue(0).GetInterface<ProjectBlock>(null);

            foreach (Reference Reference in References) {
                if (Reference.TargetAddress != NullAddress) {
                    continue;
                }

                Seek(Reference.Address);
                Reference.TargetAddress = DataReader.ReadUInt32();
            }
        }

        void SetDataStream(MemoryStream DataStream) {
            this.DataStream = DataStream;
            DataReader = new BinaryReader(this.DataStream);
            DataWriter = new BinaryWriter(this.DataStream);
        }

        void SetData(byte[] Data) {
            SetDataStream(new MemoryStream(Data));
        }

        /// <summary>
        /// The table is read before the data, so its addresses are already indexed when loading
        /// binds slots.
        /// </summary>
        public void Load(Stream Stream) {
            BinaryReader Reader = new BinaryReader(Stream);

            // Load References
            uint ReferenceCount = Reader.ReadUInt32();

            for (uint i = 0; i < ReferenceCount; i++) {
                Reference Reference = new Reference(Reader.ReadUInt32());
                AddReference(Reference);
            }

            // Load data
            uint DataBitSize = Reader.ReadUInt32();
            // The stored size must be a whole number of bytes.
            byte[] Data = Reader.ReadBytes((int)BitsToBytes(DataBitSize));
            SetData(Data);
            Load();
        }

        public void Save(Stream Stream) {
            BinaryWriter Writer = new BinaryWriter(Stream);

            // Save References
            Writer.Write((uint)References.Count);

            foreach (Reference Reference in References) {
                Writer.Write(Reference.Address);
            }
            
            // Save data
            byte[] Data = DataStream.ToArray();
            // The size is stored in bits: 100 bytes of data are recorded as 800.
            Writer.Write((uint)(Data.Length * 8));
            Writer.Write(Data);
        }

        /// <summary>
        /// Writes only the data bytes, without the reference table or the size header.
        /// </summary>
        public void SaveData(Stream Stream) {
            BinaryWriter Writer = new BinaryWriter(Stream);
            byte[] Data = DataStream.ToArray();
            Writer.Write(Data);
        }

        public void Load(String Path) {
            using (FileStream Stream = File.OpenRead(Path)) {
                Load(Stream);
            }
        }

        /// <summary>
        /// Every loaded or laid-out Value's address and every reference's resolved target is reset
        /// to null. Without this, SetAddress and SetFieldAddress would throw when they meet an
        /// address left over from the previous layout.
        /// </summary>
        void ClearData() {
            foreach (Value Value in Values) {
                Value.Address = NullAddress;

                foreach (Interface Interface in Value.Interfaces.Values) {
                    BaseReferenceInterface ReferenceInterface = Interface as BaseReferenceInterface;
                    if (ReferenceInterface == null) {
                        continue;
                    }

                    ReferenceInterface.TargetAddress = NullAddress;
                    ReferenceInterface.Reference = null;
                }
            }

            References.Clear();
            ReferencesByAddress.Clear();
            ValuesByAddress.Clear();
            Values.Clear();

            SetDataStream(new MemoryStream());
        }

        /// <summary>
        /// Reserves GetSize bits at NextAddress and then lets the interface place its contents, so
        /// strong targets land after the reserved block. Example: the 200-bit project goes to 0,
        /// and a first strong target of 16 bits, such as a one-character name, goes to 200 and
        /// moves NextAddress to 216. An interface that is already placed, or whose size is zero,
        /// throws.
        /// </summary>
        void SetAddress(Interface Interface) {
            if (Interface.Address != NullAddress) {
                throw new InvalidOperationException();
            }

            Interface.SharedValue.Address = NextAddress;

            uint Size = Interface.GetSize();
            if (Size == 0) {
                throw new InvalidOperationException();
            }

            NextAddress += Size;
            NewInterfaces.Add(Interface);
            Interface.SetAddresses();
        }

        /// <summary>
        /// The order matters. Clearing resets old addresses so placement does not throw, placement
        /// gives every target an address, and only then can references write target addresses.
        /// Interfaces are written in placement order into the new empty stream, which grows as
        /// writes land past its end.
        /// </summary>
        public void UpdateData() {
            ClearData();
            NextAddress = 0;
            NewInterfaces.Clear();

            SetAddress(Project);

            // Guards that the project starts the image, which is where Load looks for it.
            if (Project.Address != 0) {
                throw new InvalidOperationException();
            }

            foreach (Interface Interface in NewInterfaces) {
                Interface.Write();
            }
        }

        public void Save(String Path) {
            using (FileStream Stream = File.Create(Path)) {
                Save(Stream);
            }
        }

        public void SaveData(String Path) {
            using (FileStream Stream = File.Create(Path)) {
                SaveData(Stream);
            }
        }
    }
}
