/*
 * Reads streams from an OLE compound file that may sit inside a larger byte array, then pulls a
 * bitmap out of them. ReadStreams finds the signature and reads the sector size. It collects the
 * DIFAT sector list, expands it into the FAT, and follows the directory chain. Each large stream
 * is then read by walking its FAT chain. FindPackedDib searches those streams for a BMP or a raw
 * DIB header and rebuilds a complete BMP file. FromPackedDib turns that file into a Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
namespace CyveRel
{
public static class OleImageDecoder
{
    const uint FreeSect=0xffffffff, EndOfChain=0xfffffffe;
    static uint U32(byte[] b,int p){if(p<0||p+4>b.Length)throw new InvalidDataException("OLE 数据越界");return BitConverter.ToUInt32(b,p);}
    static byte[] ReadChain(byte[] b,int offset,int size,uint first,List<uint> fat,long limit)
    {
        MemoryStream stream=new MemoryStream();HashSet<uint> seen=new HashSet<uint>();
        // Values from 0xfffffffa upward are chain markers such as end of chain, so the walk stops
        // there. The limit cuts the last sector short to the stream length.
        for(uint sector=first;sector<0xfffffffa && stream.Length<limit;sector=fat[(int)sector])
        {
            // The seen set stops a looping chain, and the 200000 cap bounds the work.
            if(sector>=fat.Count||!seen.Add(sector)||seen.Count>200000)throw new InvalidDataException("OLE 扇区链无效");
            // The header fills the first sector slot, so sector n starts at (n+1)*size. With
            // 512-byte sectors, sector 0 begins at start+512.
            long position=offset+(sector+1L)*size;if(position<0||position+size>b.Length)throw new InvalidDataException("OLE 扇区越界");
            int count=(int)Math.Min(size,limit-stream.Length);stream.Write(b,(int)position,count);
        }
        return stream.ToArray();
    }
    /// <summary>读取本标准复合文档格式的流，不依赖任何外部文件。</summary>
    public static Dictionary<string,byte[]> ReadStreams(byte[] data)
    {
        int start=-1;byte[] magic=new byte[]{0xd0,0xcf,0x11,0xe0,0xa1,0xb1,0x1a,0xe1};
        // Only the first 4096 bytes are searched for the compound file signature. The file may be
        // preceded by a wrapper.
        for(int i=0;i<Math.Min(4096,data.Length-8);i++)
        {bool same=true;for(int k=0;k<8;k++)if(data[i+k]!=magic[k]){same=false;break;}if(same){start=i;break;}}
        if(start<0)throw new InvalidDataException("OLE 中没有复合存储");
        // The sector shift field is 9 or 12, giving 512 or 4096 bytes; any other value is
        // rejected.
        int size=1<<BitConverter.ToUInt16(data,start+30);
        if(size!=512&&size!=4096)throw new InvalidDataException("OLE 扇区大小无效");
        List<uint> difat=new List<uint>();
        for(int i=0;i<109;i++){uint v=U32(data,start+76+i*4);if(v<0xfffffffa)difat.Add(v);}
        uint next=U32(data,start+68);int remaining=(int)U32(data,start+72);
        // Extra DIFAT sectors hold size/4-1 entries each. Their last entry links to the next DIFAT
        // sector. At most 10000 are followed.
        for(int n=0;n<remaining&&n<10000&&next<0xfffffffa;n++)
        {
            int pos=checked(start+((int)next+1)*size);
            for(int i=0;i<size/4-1;i++){uint v=U32(data,pos+i*4);if(v<0xfffffffa)difat.Add(v);}
            next=U32(data,pos+size-4);
        }
        List<uint> fat=new List<uint>();
        foreach(uint s in difat){int p=checked(start+((int)s+1)*size);for(int i=0;i<size/4;i++)fat.Add(U32(data,p+i*4));}
        byte[] directory=ReadChain(data,start,size,U32(data,start+48),fat,16777216);
        Dictionary<string,byte[]> result=new Dictionary<string,byte[]>();
        // Directory entries are 128 bytes. Only type 2 (stream) is kept, and the name length
        // counts the trailing null character.
        for(int p=0;p+128<=directory.Length;p+=128)
        {
            if(directory[p+66]!=2)continue;
            int nameBytes=BitConverter.ToUInt16(directory,p+64);if(nameBytes<2||nameBytes>64)continue;
            string name=System.Text.Encoding.Unicode.GetString(directory,p,nameBytes-2);
            // Streams under 4096 bytes, which live in the mini stream, are skipped. So are streams
            // over 128 MiB.
            long length=BitConverter.ToInt64(directory,p+120);if(length<4096||length>134217728)continue;
            result[name]=ReadChain(data,start,size,U32(directory,p+116),fat,length);
        }
        return result;
    }
    /// <summary>AutoCAD 常在嵌入流或预览流内保存位图：先取 BMP 形式的 CONTENTS 流，否则在预览流中扫描 Windows DIB 头。</summary>
    public static byte[] FindPackedDib(byte[] data)
    {
        foreach(KeyValuePair<string,byte[]> item in ReadStreams(data))
        {
            byte[] bytes=item.Value;
            // A CONTENTS stream that already starts with "BM" is returned unchanged.
            if(item.Key=="CONTENTS"&&bytes.Length>=54&&bytes[0]==66&&bytes[1]==77)return bytes;
            if(!item.Key.StartsWith("\u0002OlePres",StringComparison.Ordinal))continue;
            // Only the first 512 offsets of a presentation stream are tried as a possible DIB
            // header start.
            for(int p=0;p<Math.Min(512,bytes.Length-40);p++)
            {
                uint headerSize=U32(bytes,p);
                if(headerSize!=40&&headerSize!=108&&headerSize!=124)continue;
                int width=(int)U32(bytes,p+4),height=(int)U32(bytes,p+8);
                int planes=BitConverter.ToUInt16(bytes,p+12),bits=BitConverter.ToUInt16(bytes,p+14);
                uint compression=U32(bytes,p+16);
                if(width<=0||width>30000||height==0||Math.Abs((long)height)>30000||planes!=1)continue;
                if(bits!=1&&bits!=4&&bits!=8&&bits!=16&&bits!=24&&bits!=32)continue;
                if(compression!=0&&compression!=3)continue;
                int colors=(int)U32(bytes,p+32);
                if(colors==0&&bits<=8)colors=1<<bits;
                // Size worked through: a 40-byte header at 8 bits with 0 colours becomes 256
                // colours, giving 14+40+1024 = 1078. BI_BITFIELDS with a 40-byte header adds three
                // 4-byte masks.
                long headerBytes=14+headerSize+4L*colors+(compression==3&&headerSize==40?12:0);
                // Rows pad to 4 bytes. For example, width 10 at 24 bits gives (240+31)/32*4 = 32
                // bytes per row.
                long pixelBytes=((long)width*bits+31)/32*4*Math.Abs((long)height);
                long length=headerBytes+pixelBytes;
                if(length>134217728||p+length-14>bytes.Length)continue;
                byte[] bitmap=new byte[length];
                // This writes the 14-byte file header: "BM", the total size at offset 2 and the
                // pixel offset at offset 10. The DIB bytes follow from offset 14.
                bitmap[0]=66;bitmap[1]=77;
                Array.Copy(BitConverter.GetBytes((int)length),0,bitmap,2,4);
                Array.Copy(BitConverter.GetBytes((int)headerBytes),0,bitmap,10,4);
                Array.Copy(bytes,p,bitmap,14,length-14);
                return bitmap;
            }
        }
        throw new InvalidDataException("OLE 中没有受支持的 BMP/DIB");
    }
    public static Bitmap FromPackedDib(byte[] bitmap)
    {
        // Copying into a new Bitmap lets the stream be disposed, because an Image from FromStream
        // still needs its stream.
        using(MemoryStream stream=new MemoryStream(bitmap))using(Image image=Image.FromStream(stream))return new Bitmap(image);
    }
}
}
