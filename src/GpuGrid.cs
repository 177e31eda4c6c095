/*
 * Paints a five-column table of GPU readings from Rows, where each row maps short keys to values
 * and hash rate is shown in Unit.
 */
namespace Bravato.Client {
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Windows.Forms;

  public sealed class GpuGrid : Control {
    public List<Dictionary<string,object>> Rows = new List<Dictionary<string,object>>();
    public string Unit = "H/s";
    public GpuGrid(){DoubleBuffered=true;BackColor=Color.White;Font=new Font("微软雅黑", 12, FontStyle.Regular, GraphicsUnit.Pixel);}
    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      string[] headers={"GPU","算力","温度","转速","功耗"};int[] lefts={5,110,215,320,425};
      // Math.Max keeps each column width at least 1 when the control is narrower than a column's
      // left edge, and the last column stretches to Width.
      for(int i=0;i<5;i++)TextRenderer.DrawText(e.Graphics,headers[i],Font,new Rectangle(lefts[i],-1,Math.Max(1,(i==4?Width:lefts[i+1])-lefts[i]),22),Color.Black,TextFormatFlags.VerticalCenter);
      for(int r=0;r<Rows.Count;r++){var row=Rows[r];
        // Values above 200 are read as RPM, otherwise as percent: 1500 gives "1500 RPM" and 65
        // gives "65%". A missing key shows a dash.
        string fan=J.Get(row,"f")==null?"—":(J.I(row,"f",0)>200?J.I(row,"f",0)+" RPM":J.I(row,"f",0)+"%");
        string temp=J.Get(row,"t")==null?"—":J.I(row,"t",0)+"℃";
        if(J.Get(row,"mt")!=null)temp+=" / "+J.I(row,"mt",0)+"℃";
        string[] cells={"GPU"+J.I(row,"i",0),J.Get(row,"s")==null?"—":J.D(row,"s",0).ToString("0.00")+" "+Unit,temp,fan,J.Get(row,"p")==null?"—":J.I(row,"p",0)+" W"};
        // Row r is drawn at y=25+22r. Only the temperature cell turns red, at 80℃ or above, judged
        // by "t" alone.
        for(int c=0;c<5;c++)TextRenderer.DrawText(e.Graphics,cells[c],Font,new Rectangle(lefts[c],25+r*22,Math.Max(1,(c==4?Width:lefts[c+1])-lefts[c]),22),c==2&&J.I(row,"t",0)>=80?Color.Red:Color.Black,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
      }}}}
