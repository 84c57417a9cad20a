/*
 * Writes a ZIP archive straight to a file, emitting each entry as it is added and the directory at
 * the end. Each Add writes a local header, the UTF-8 name and the data at once, and keeps an Entry
 * with its offset, CRC and both sizes. Complete writes those entries again as central directory
 * records and finishes with the end record that points back to them. Complete must run after the
 * last Add and before Dispose, which only closes the writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace wellavel{
 sealed class OdsPackage:IDisposable{
  static readonly uint[] CrcTable=CreateCrcTable();
  const ushort Utf8=1<<11,DosDate=(1<<5)|1;
  sealed class Entry{public byte[] Name;public uint Offset,Crc,Size,CompressedSize;public ushort Compression;}
  readonly BinaryWriter writer;readonly List<Entry> entries=new List<Entry>();
  public OdsPackage(string filename){writer=new BinaryWriter(File.Create(filename));}
  public void AddMimeType(string mimeType){Add("mimetype",Encoding.ASCII.GetBytes(mimeType),false);}
  /// <summary>
  /// Entitize writes newline characters as character references, so a reader does not normalize
  /// them.
  /// </summary>
  public void AddXml(string name,XElement document){using(var memory=new MemoryStream()){using(var xml=XmlWriter.Create(memory,new XmlWriterSettings{NewLineHandling=NewLineHandling.Entitize}))document.Save(xml);Add(name,memory.ToArray(),true);}}
  /// <summary>
  /// CRC and Size come from the raw bytes and CompressedSize from the bytes actually written;
  /// method 8 is deflate and 0 stores the bytes unchanged. The DeflateStream is disposed before
  /// ToArray so that its last block reaches memory.
  /// </summary>
  void Add(string name,byte[] data,bool compress){var entry=new Entry{Name=Encoding.UTF8.GetBytes(name),Offset=Position(),Crc=ComputeCrc(data),Size=(uint)data.Length,Compression=compress?(ushort)8:(ushort)0};var compressed=data;if(compress){using(var memory=new MemoryStream()){using(var deflate=new DeflateStream(memory,CompressionLevel.Optimal,true))deflate.Write(data,0,data.Length);compressed=memory.ToArray();}}entry.CompressedSize=(uint)compressed.Length;writer.Write(0x04034b50u);WriteCommon(entry);writer.Write(entry.Name);writer.Write(compressed);entries.Add(entry);}
  void WriteCommon(Entry entry){writer.Write((ushort)20);writer.Write(Utf8);writer.Write(entry.Compression);writer.Write((ushort)0);writer.Write(DosDate);writer.Write(entry.Crc);writer.Write(entry.CompressedSize);writer.Write(entry.Size);writer.Write((ushort)entry.Name.Length);writer.Write((ushort)0);}
  /// <summary>
  /// Each central record repeats the header fields, then writes zero for the comment length, disk
  /// and attributes, and then the saved local offset.
  /// </summary>
  public void Complete(){var directoryOffset=Position();foreach(var entry in entries){writer.Write(0x02014b50u);writer.Write((ushort)20);WriteCommon(entry);writer.Write((ushort)0);writer.Write((ushort)0);writer.Write((ushort)0);writer.Write(0u);writer.Write(entry.Offset);writer.Write(entry.Name);}var size=Position()-directoryOffset;writer.Write(0x06054b50u);writer.Write((ushort)0);writer.Write((ushort)0);writer.Write((ushort)entries.Count);writer.Write((ushort)entries.Count);writer.Write(size);writer.Write(directoryOffset);writer.Write((ushort)0);}
  /// <summary>
  /// The checked cast throws OverflowException past uint range rather than recording a wrapped
  /// offset.
  /// </summary>
  uint Position(){return checked((uint)writer.BaseStream.Position);}
  static uint ComputeCrc(byte[] bytes){uint value=0xffffffffu;foreach(var b in bytes)value=CrcTable[(value^b)&0xff]^(value>>8);return~value;}
  static uint[] CreateCrcTable(){var table=new uint[256];for(uint i=0;i<table.Length;i++){var item=i;for(int j=0;j<8;j++)item=(item&1)==0?item>>1:(item>>1)^0xedb88320u;table[i]=item;}return table;}
  public void Dispose(){writer.Dispose();}
 }
}
