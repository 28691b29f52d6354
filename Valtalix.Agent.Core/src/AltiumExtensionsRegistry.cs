/*
 * Inserts, replaces or removes one extension entry in an XML registry held as bytes, splicing the
 * raw text so the rest of the file keeps its encoding, byte order mark, newline style and
 * indentation. Find parses once with XmlReader, maps reader line positions back to string offsets,
 * and records where the entry and the root tags sit. Upsert and Remove splice text at those
 * offsets, re-encode it, and reparse the result before returning it. BackupAndWrite and StageWrite
 * put bytes on disk: first a timestamped copy of the current file, then a flushed temporary file
 * beside it that an IAtomicReplacer swaps in, either at once or when the returned
 * StagedRegistryWrite is committed.
 */
using System.Globalization; using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Xml; using Valtalix.Agent.Core.Install; namespace Valtalix.Agent.Core.Registry;
public sealed class AltiumExtensionsRegistry {
 public RegistryEntryKind Inspect(byte[] bytes)=>Find(bytes).Kind;
 public RegistryEditResult Upsert(byte[] bytes, string version="0.1.0")=>Upsert(bytes,AltiumRegistration.Default,"Extensions\\Valtalix",version,"0.0.0",DateTime.UtcNow);
 /// <summary>
 /// A Foreign entry, where only one of hrid and GUID matches, is never overwritten. Ours replaces
 /// exactly the Start..End span. Missing either expands a self-closing root or inserts one indented
 /// line just before the root close tag, so "&lt;Extensions&gt;\r\n&lt;/Extensions&gt;" gains "
 /// element\r\n" ahead of "&lt;/Extensions&gt;". Validate throws before any bytes are returned if
 /// the splice broke the XML, and the result reports the kind found before the edit.
 /// </summary>
 public RegistryEditResult Upsert(byte[] bytes, AltiumRegistration registration, string extensionPath, string version, string x2Version, DateTime now){RegistryDocument doc=Find(bytes);if(doc.Kind==RegistryEntryKind.Foreign)throw new InvalidOperationException("A foreign entry owns the Valtalix extension identity.");string element=AltiumRegistrySchema.ElementFor(registration,extensionPath,version,x2Version,doc.Indent,doc.NewLine,now,doc.PlatformVersions);string text=doc.Kind==RegistryEntryKind.Ours?doc.Text[..doc.Start]+element+doc.Text[doc.End..]:doc.IsSelfClosingRoot?ExpandAndInsert(doc,element):doc.Text.Insert(doc.RootCloseStart,doc.Indent+element+doc.NewLine);byte[] result=Encode(text,doc.Encoding,doc.HasBom);Validate(result);return new(result,doc.Kind);}
 /// <summary>
 /// Returns the input bytes unchanged unless our entry is present. When only whitespace precedes
 /// the entry on its line, the cut starts at that line's start and also takes one trailing newline,
 /// so the whole line disappears instead of leaving a blank indented line.
 /// </summary>
 public RegistryEditResult Remove(byte[] bytes){RegistryDocument doc=Find(bytes);if(doc.Kind!=RegistryEntryKind.Ours)return new(bytes,doc.Kind);int start=doc.Start,line=doc.Text.LastIndexOf('\n',Math.Max(0,start-1))+1;if(doc.Text.Substring(line,start-line).All(char.IsWhiteSpace))start=line;int end=doc.End;if(doc.Text[end..].StartsWith(doc.NewLine,StringComparison.Ordinal))end+=doc.NewLine.Length;byte[] result=Encode(doc.Text.Remove(start,end-start),doc.Encoding,doc.HasBom);Validate(result);return new(result,doc.Kind);}
 /// <summary>
 /// UTF-8 without BOM and CRLF line ends; Find reports Missing for this bare root.
 /// </summary>
 public static byte[] CreateEmptyDocument()=>new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Extensions>\r\n</Extensions>\r\n");
 /// <summary>
 /// The seven fractional-second digits give fixed-width stamps that sort by time as plain strings,
 /// which PruneBackups relies on. The temporary file lives in the target's own directory, and the
 /// finally block deletes it if writing or replacing failed. Pruning runs only after a successful
 /// replace.
 /// </summary>
 public string BackupAndWrite(string path,byte[] replacement,IAtomicReplacer? replacer=null,DateTimeOffset? now=null){string stamp=(now??DateTimeOffset.UtcNow).ToUniversalTime().ToString("yyyyMMddHHmmssfffffff");string backup=path+".valtalix-bak-"+stamp;File.Copy(path,backup,true);string temporary=Path.Combine(Path.GetDirectoryName(path)!,"."+Path.GetFileName(path)+".valtalix-"+Guid.NewGuid().ToString("N")+".tmp");try{WriteDurable(temporary,replacement);(replacer??new WindowsAtomicReplacer()).Replace(temporary,path);}finally{if(File.Exists(temporary))File.Delete(temporary);}PruneBackups(path);return backup;}
 /// <summary>
 /// Does the same backup and durable temporary write as BackupAndWrite but leaves the swap to the
 /// caller: Commit the returned object, optionally PruneBackups, Rollback if a later step fails,
 /// and Dispose it in every case.
 /// </summary>
 public StagedRegistryWrite StageWrite(string path,byte[] replacement,IAtomicReplacer? replacer=null,DateTimeOffset? now=null){string stamp=(now??DateTimeOffset.UtcNow).ToUniversalTime().ToString("yyyyMMddHHmmssfffffff");string backup=path+".valtalix-bak-"+stamp;File.Copy(path,backup,true);string temporary=Path.Combine(Path.GetDirectoryName(path)!,"."+Path.GetFileName(path)+".valtalix-"+Guid.NewGuid().ToString("N")+".tmp");WriteDurable(temporary,replacement);return new(path,temporary,backup,replacer??new WindowsAtomicReplacer());}
 /// <summary>
 /// LinePosition is 1-based and points at the element name just after '&lt;', so '&lt;' sits at the
 /// line start plus position minus 2; a name at column 4 gives offset 2 into that line. The first
 /// child whose line holds only whitespace before its '&lt;' sets the indent, otherwise two spaces
 /// remain. A depth-1 entry matching hrid (ordinal) and GUID (case-insensitive) is Ours, and one
 /// matching only one of them is Foreign. For the root end tag the offset lands on the '/' after
 /// '&lt;', which FindTagStart corrects.
 /// </summary>
 private static RegistryDocument Find(byte[] bytes){(Encoding encoding,bool bom)=DetectEncoding(bytes);int offset=bom?encoding.GetPreamble().Length:0;string text=encoding.GetString(bytes,offset,bytes.Length-offset);string newLine=text.Contains("\r\n",StringComparison.Ordinal)?"\r\n":"\n";RegistryEntryKind kind=RegistryEntryKind.Missing;int start=-1,end=-1,closeStart=-1,openEnd=-1;string rootName=string.Empty;bool selfClosing=false;string indent="  ";AltiumPlatformVersions? versions=null;using var stream=new MemoryStream(bytes,false);using XmlReader reader=XmlReader.Create(stream,new XmlReaderSettings{IgnoreWhitespace=false,DtdProcessing=DtdProcessing.Prohibit});while(reader.Read()){IXmlLineInfo? info=reader as IXmlLineInfo;if(reader.NodeType==XmlNodeType.Element){int p=OffsetAtLine(text,info?.LineNumber??1)+Math.Max(0,(info?.LinePosition??1)-2);if(reader.Depth==0){openEnd=FindTagEnd(text,p);rootName=reader.Name;selfClosing=reader.IsEmptyElement;} else if(indent=="  "){int tagLine=text.LastIndexOf('\n',Math.Max(0,p-1))+1;string leading=text[tagLine..p];if(leading.All(char.IsWhiteSpace))indent=leading;}if(reader.Depth==1&&reader.Name==AltiumRegistrySchema.Element){string? hrid=reader.GetAttribute(AltiumRegistrySchema.HridAttribute);string? id=reader.GetAttribute(AltiumRegistrySchema.GuidAttribute);bool hridMatch=string.Equals(hrid,AltiumRegistrySchema.OurHrid,StringComparison.Ordinal),guidMatch=string.Equals(id,AltiumRegistrySchema.OurGuid,StringComparison.OrdinalIgnoreCase);if(hridMatch||guidMatch){start=p;end=FindElementEnd(text,p);kind=hridMatch&&guidMatch?RegistryEntryKind.Ours:RegistryEntryKind.Foreign;}}if(versions is null&&reader.Depth==2&&reader.Name=="PlatformVersions")versions=ReadPlatformVersions(reader);}else if(reader.NodeType==XmlNodeType.EndElement&&reader.Depth==0)closeStart=FindTagStart(text,OffsetAtLine(text,info?.LineNumber??1)+Math.Max(0,(info?.LinePosition??1)-2));}
 // A missing close tag is accepted only for a self-closing root.
 if(openEnd<0||(closeStart<0&&!selfClosing))throw new InvalidDataException("XML document root was not found.");return new(text,encoding,bom,newLine,indent,kind,start,end,closeStart,openEnd,rootName,selfClosing,versions);}
 private static AltiumPlatformVersions ReadPlatformVersions(XmlReader reader)
 {
  Dictionary<string,string> values=new(StringComparer.Ordinal);
  // Once the subtree reader is disposed, the outer reader sits on the PlatformVersions end tag,
  // and Find's loop carries on from there.
  using(XmlReader subtree=reader.ReadSubtree())
   while(subtree.Read())if(subtree.NodeType==XmlNodeType.Element&&subtree.Depth==1)values[subtree.Name]=subtree.GetAttribute("BuildNumber")??string.Empty;
  return new(values.GetValueOrDefault("DXP","0.0.0.0"),values.GetValueOrDefault("EDP","0.0.0.0"),values.GetValueOrDefault("MaxDXP","0.0.0.0"),values.GetValueOrDefault("MaxEDP","0.0.0.0"));
 }
 /// <summary>
 /// Reads every node, so malformed output or a DTD surfaces to the caller as an XmlException.
 /// </summary>
 private static void Validate(byte[] xml){using var stream=new MemoryStream(xml,false);using XmlReader reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit});while(reader.Read()){}}
 /// <summary>
 /// Returns the index where the 1-based line begins, counting only '\n'; a line past the end gives
 /// text.Length.
 /// </summary>
 private static int OffsetAtLine(string text,int line){int current=0;for(int i=1;i<line;i++){int newline=text.IndexOf('\n',current);if(newline<0)return text.Length;current=newline+1;}return current;}
 /// <summary>
 /// A '&gt;' inside a single- or double-quoted attribute value is skipped and does not end the tag.
 /// </summary>
 private static int FindTagEnd(string text,int start){char quote='\0';for(int i=start;i<text.Length;i++){char c=text[i];if(quote!='\0'){if(c==quote)quote='\0';continue;}if(c=='"'||c=='\''){quote=c;continue;}if(c=='>')return i;}throw new InvalidDataException("Unterminated XML element.");}
 /// <summary>
 /// Looks up to two characters either side of candidate for '&lt;'.
 /// </summary>
 private static int FindTagStart(string text,int candidate){for(int offset=-2;offset<=2;offset++){int index=candidate+offset;if(index>=0&&index<text.Length&&text[index]=='<')return index;}throw new InvalidDataException("XML root close tag was not found.");}
 /// <summary>
 /// Returns the index just past the matching close tag, or past the start tag itself when that is
 /// self-closing. Comments, &lt;! and &lt;? nodes, and nested self-closing tags leave the depth unchanged.
 /// </summary>
 private static int FindElementEnd(string text,int start){int depth=0;for(int i=start;i<text.Length;){int open=text.IndexOf('<',i);if(open<0)break;if(text.AsSpan(open).StartsWith("<!--")){int comment=text.IndexOf("-->",open,StringComparison.Ordinal);if(comment<0)break;i=comment+3;continue;}int close=FindTagEnd(text,open);if(open+1<text.Length && text[open+1]=='/'){if(--depth==0)return close+1;}else if(open+1<text.Length&&text[open+1]!='!'&&text[open+1]!='?'){if(text[close-1]!='/')depth++;else if(depth==0)return close+1;}i=close+1;}throw new InvalidDataException("Unterminated XML element.");}
 /// <summary>
 /// Adds the preamble only when the source had one, so the output keeps the original BOM state.
 /// </summary>
 private static byte[] Encode(string text,Encoding encoding,bool bom){byte[] body=encoding.GetBytes(text);return bom?encoding.GetPreamble().Concat(body).ToArray():body;}
 /// <summary>
 /// BOMs are checked in the order UTF-16 LE, UTF-16 BE, UTF-8. Without a BOM, the encoding
 /// attribute in the first 200 bytes, read as ASCII, is resolved through the code-page provider, so
 /// names like windows-1252 work. No declaration means UTF-8 without BOM, and an unknown name
 /// becomes InvalidDataException.
 /// </summary>
 private static (Encoding Encoding,bool Bom) DetectEncoding(byte[] bytes){if(bytes.AsSpan().StartsWith(Encoding.Unicode.GetPreamble()))return(Encoding.Unicode,true);if(bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.GetPreamble()))return(Encoding.BigEndianUnicode,true);if(bytes.AsSpan().StartsWith(Encoding.UTF8.GetPreamble()))return(new UTF8Encoding(true),true);string ascii=Encoding.ASCII.GetString(bytes.Take(200).ToArray());string declared=Regex.Match(ascii,"encoding=[\\\"'](?<e>[^\\\"']+)",RegexOptions.IgnoreCase).Groups["e"].Value;Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);try{return(string.IsNullOrEmpty(declared)?new UTF8Encoding(false):Encoding.GetEncoding(declared),false);}catch(ArgumentException){throw new InvalidDataException($"Unsupported XML encoding '{declared}'. Registry was not changed.");}}
 /// <summary>
 /// The last '/' at or before the root's '&gt;' is the one in "/&gt;". "&lt;Extensions/&gt;"
 /// becomes "&lt;Extensions&gt;", a newline, the indented element, a newline and
 /// "&lt;/Extensions&gt;", followed by whatever came after the original tag.
 /// </summary>
 private static string ExpandAndInsert(RegistryDocument doc,string element){int slash=doc.Text.LastIndexOf('/',doc.RootOpenEnd);if(slash<0)throw new InvalidDataException("Self-closing XML root was malformed.");return doc.Text[..slash]+">"+doc.NewLine+doc.Indent+element+doc.NewLine+"</"+doc.RootName+">"+doc.Text[(doc.RootOpenEnd+1)..];}
 /// <summary>
 /// CreateNew fails if the path already exists, and Flush(true) pushes the bytes to disk before the
 /// replacer sees the file.
 /// </summary>
 private static void WriteDurable(string path,byte[] bytes){using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);stream.Write(bytes);stream.Flush(true);}
 private static void PruneBackups(string path)
 {
  // Fixed-width stamps make ordinal descending order newest first, so every backup after the third
  // is deleted.
  string[] backups=Directory.GetFiles(Path.GetDirectoryName(path)!,Path.GetFileName(path)+".valtalix-bak-*").OrderByDescending(Path.GetFileName,StringComparer.Ordinal).ToArray();
  foreach(string old in backups.Skip(3))File.Delete(old);
 }
 /// <summary>
 /// Start and End stay -1 unless an entry matched, RootCloseStart stays -1 for a self-closing root,
 /// and PlatformVersions is null when the document has none.
 /// </summary>
 private sealed record RegistryDocument(string Text,Encoding Encoding,bool HasBom,string NewLine,string Indent,RegistryEntryKind Kind,int Start,int End,int RootCloseStart,int RootOpenEnd,string RootName,bool IsSelfClosingRoot,AltiumPlatformVersions? PlatformVersions);
}
public sealed class StagedRegistryWrite:IDisposable
{
 private readonly string path,temporaryPath,backupPath;
 private readonly IAtomicReplacer replacer;
 private bool _committed;
 public StagedRegistryWrite(string path,string temporaryPath,string backupPath,IAtomicReplacer replacer){this.path=path;this.temporaryPath=temporaryPath;this.backupPath=backupPath;this.replacer=replacer;}
 /// <summary>
 /// _committed is set only after Replace returns, so a throwing Replace leaves Rollback with
 /// nothing to do.
 /// </summary>
 public void Commit(){replacer.Replace(temporaryPath,path);_committed=true;}
 public void PruneBackups()
 {
  string dir=Path.GetDirectoryName(path)!;
  // Same retention rule as the registry's own pruning: the three newest backups survive.
  foreach(string old in Directory.GetFiles(dir,Path.GetFileName(path)+".valtalix-bak-*").OrderByDescending(Path.GetFileName,StringComparer.Ordinal).Skip(3))File.Delete(old);
 }
 /// <summary>
 /// Does nothing before a successful Commit or once the backup file is gone; otherwise swaps the
 /// backup back over the target.
 /// </summary>
 public void Rollback(){if(_committed&&File.Exists(backupPath))replacer.Replace(backupPath,path);}
 public void Dispose(){if(File.Exists(temporaryPath))File.Delete(temporaryPath);}
}
