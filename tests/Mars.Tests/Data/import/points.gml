<?xml version="1.0" encoding="utf-8"?>
<gml:FeatureCollection xmlns:gml="http://www.opengis.net/gml" xmlns:t="urn:test">
  <gml:featureMember>
    <t:place><t:name>a</t:name><t:at><gml:Point><gml:coordinates>1,2</gml:coordinates></gml:Point></t:at></t:place>
  </gml:featureMember>
  <gml:featureMember>
    <t:place><t:name>b</t:name><t:at><gml:Point><gml:coordinates>3,4</gml:coordinates></gml:Point></t:at></t:place>
  </gml:featureMember>
</gml:FeatureCollection>
