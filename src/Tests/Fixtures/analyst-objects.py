#!/usr/bin/env python3
"""Writes analyst-objects.xlsx beside this script: one sheet with a table, a chart, styles,
a defined name, data validation and conditional formatting (TestPreservingXlsx reads it)."""
import os, zipfile

M = 'xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"'
R = 'xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"'
REL = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/"
CT = "application/vnd.openxmlformats-officedocument."
HEAD = '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'

def rels(*items):
    return HEAD + '<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">' + "".join(
        f'<Relationship Id="rId{i + 1}" Type="{REL}{kind}" Target="{target}"/>' for i, (kind, target) in enumerate(items)) + "</Relationships>"

def text(ref, value, style=0):
    styled = f' s="{style}"' if style else ""
    return f'<c r="{ref}"{styled} t="inlineStr"><is><t>{value}</t></is></c>'

parts = {
    "[Content_Types].xml": HEAD + '<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
        '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/>'
        + "".join(f'<Override PartName="/{part}" ContentType="{CT}{kind}+xml"/>' for part, kind in [
            ("xl/workbook.xml", "spreadsheetml.sheet.main"), ("xl/worksheets/sheet1.xml", "spreadsheetml.worksheet"),
            ("xl/styles.xml", "spreadsheetml.styles"), ("xl/tables/table1.xml", "spreadsheetml.table"),
            ("xl/drawings/drawing1.xml", "drawing"), ("xl/charts/chart1.xml", "drawingml.chart")]) + "</Types>",
    "_rels/.rels": rels(("officeDocument", "xl/workbook.xml")),
    "xl/_rels/workbook.xml.rels": rels(("worksheet", "worksheets/sheet1.xml"), ("styles", "styles.xml")),
    "xl/workbook.xml": HEAD + f'<workbook {M} {R}><sheets><sheet name="Sheet1" sheetId="1" r:id="rId1"/></sheets>'
        '<definedNames><definedName name="Amounts">Sheet1!$B$2:$B$3</definedName></definedNames><calcPr calcId="191029"/></workbook>',
    "xl/styles.xml": HEAD + f'<styleSheet {M}><fonts count="2"><font><sz val="11"/><name val="Calibri"/></font><font><b/><sz val="11"/><name val="Calibri"/></font></fonts>'
        '<fills count="2"><fill><patternFill patternType="none"/></fill><fill><patternFill patternType="gray125"/></fill></fills>'
        '<borders count="1"><border><left/><right/><top/><bottom/><diagonal/></border></borders>'
        '<cellStyleXfs count="1"><xf numFmtId="0" fontId="0" fillId="0" borderId="0"/></cellStyleXfs>'
        '<cellXfs count="3"><xf numFmtId="0" fontId="0" fillId="0" borderId="0" xfId="0"/><xf numFmtId="0" fontId="1" fillId="0" borderId="0" xfId="0" applyFont="1"/>'
        '<xf numFmtId="4" fontId="0" fillId="0" borderId="0" xfId="0" applyNumberFormat="1"/></cellXfs>'
        '<cellStyles count="1"><cellStyle name="Normal" xfId="0" builtinId="0"/></cellStyles>'
        '<dxfs count="1"><dxf><font><b/></font></dxf></dxfs></styleSheet>',
    "xl/worksheets/sheet1.xml": HEAD + f'<worksheet {M} {R}><dimension ref="A1:D3"/><sheetData>'
        '<row r="1">' + "".join(text(ref, value, 1) for ref, value in zip("A1 B1 C1 D1".split(), "Item Amount Fee Total".split())) + '</row>'
        '<row r="2">' + text("A2", "Alpha") + '<c r="B2" s="2"><v>50</v></c><c r="C2" s="2"><v>70</v></c><c r="D2"><f>B2+C2</f><v>120</v></c></row>'
        '<row r="3">' + text("A3", "Beta") + '<c r="B3" s="2"><v>40</v></c><c r="C3" s="2"><v>70</v></c><c r="D3"><f>B3+C3</f><v>110</v></c></row>'
        '</sheetData><conditionalFormatting sqref="D2:D3"><cfRule type="cellIs" dxfId="0" priority="1" operator="greaterThan"><formula>115</formula></cfRule></conditionalFormatting>'
        '<dataValidations count="1"><dataValidation type="decimal" operator="greaterThanOrEqual" allowBlank="1" showErrorMessage="1" sqref="B2:B3"><formula1>0</formula1></dataValidation></dataValidations>'
        '<drawing r:id="rId2"/><tableParts count="1"><tablePart r:id="rId1"/></tableParts></worksheet>',
    "xl/worksheets/_rels/sheet1.xml.rels": rels(("table", "../tables/table1.xml"), ("drawing", "../drawings/drawing1.xml")),
    "xl/tables/table1.xml": HEAD + f'<table {M} id="1" name="Figures" displayName="Figures" ref="A1:D3"><autoFilter ref="A1:D3"/>'
        '<tableColumns count="4">' + "".join(f'<tableColumn id="{i + 1}" name="{name}"/>' for i, name in enumerate("Item Amount Fee Total".split())) + '</tableColumns>'
        '<tableStyleInfo name="TableStyleMedium2" showRowStripes="1"/></table>',
    "xl/drawings/_rels/drawing1.xml.rels": rels(("chart", "../charts/chart1.xml")),
    "xl/drawings/drawing1.xml": HEAD + '<xdr:wsDr xmlns:xdr="http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing" xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main">'
        '<xdr:twoCellAnchor><xdr:from><xdr:col>5</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>1</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>'
        '<xdr:to><xdr:col>11</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>15</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>'
        '<xdr:graphicFrame macro=""><xdr:nvGraphicFramePr><xdr:cNvPr id="2" name="Chart 1"/><xdr:cNvGraphicFramePr/></xdr:nvGraphicFramePr>'
        '<xdr:xfrm><a:off x="0" y="0"/><a:ext cx="0" cy="0"/></xdr:xfrm><a:graphic><a:graphicData uri="http://schemas.openxmlformats.org/drawingml/2006/chart">'
        f'<c:chart xmlns:c="http://schemas.openxmlformats.org/drawingml/2006/chart" {R} r:id="rId1"/></a:graphicData></a:graphic></xdr:graphicFrame><xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>',
    "xl/charts/chart1.xml": HEAD + f'<c:chartSpace xmlns:c="http://schemas.openxmlformats.org/drawingml/2006/chart" xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" {R}>'
        '<c:chart><c:plotArea><c:barChart><c:barDir val="col"/><c:grouping val="clustered"/><c:ser><c:idx val="0"/><c:order val="0"/>'
        '<c:tx><c:strRef><c:f>Sheet1!$B$1</c:f></c:strRef></c:tx><c:cat><c:strRef><c:f>Sheet1!$A$2:$A$3</c:f></c:strRef></c:cat>'
        '<c:val><c:numRef><c:f>Sheet1!$B$2:$B$3</c:f></c:numRef></c:val></c:ser><c:axId val="1"/><c:axId val="2"/></c:barChart>'
        '<c:catAx><c:axId val="1"/><c:scaling><c:orientation val="minMax"/></c:scaling><c:delete val="0"/><c:axPos val="b"/><c:crossAx val="2"/></c:catAx>'
        '<c:valAx><c:axId val="2"/><c:scaling><c:orientation val="minMax"/></c:scaling><c:delete val="0"/><c:axPos val="l"/><c:crossAx val="1"/></c:valAx>'
        '</c:plotArea></c:chart></c:chartSpace>',
}

with zipfile.ZipFile(os.path.join(os.path.dirname(os.path.abspath(__file__)), "analyst-objects.xlsx"), "w", zipfile.ZIP_DEFLATED) as package:
    for name, content in parts.items():
        package.writestr(zipfile.ZipInfo(name, (2026, 1, 1, 0, 0, 0)), content, zipfile.ZIP_DEFLATED)
