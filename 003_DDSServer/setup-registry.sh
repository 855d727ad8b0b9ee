#!/bin/sh
# Writes the server's registry values where Mono keeps HKLM for this run (values.xml files under
# $MONO_REGISTRY_PATH/LocalMachine), unless the server's key already has them: the loopback NIC, plain
# ProductKey/LicenseKey/SNS settings, the hash of the admin password RS4-local-admin, and the SMTP, portal
# and UDP heartbeat settings on 127.0.0.1.
key="$MONO_REGISTRY_PATH/LocalMachine/software/telrolin software/restoresure/restoresure server"
[ -f "$key/values.xml" ] && exit 0
mkdir -p "$key"
cat > "$key/values.xml" <<END
<values>
<value name="NICAffinity" type="string">lo</value>
<value name="ProductKey" type="string">RS4-LOCAL-PRODUCT-KEY</value>
<value name="LicenseKey" type="string">RS4-LOCAL-LICENSE-KEY</value>
<value name="SNS" type="string">$(cat /proc/sys/kernel/random/uuid)</value>
<value name="PasswordHash" type="string">fdf21cc356c301a86aeea6ea2263715f982e38f281224ffd</value>
<value name="SMTPServer_SMTPServerPort" type="int">2525</value>
<value name="ServerWebServiceURL" type="string">http://127.0.0.1:8181/ServerInformationOperations.asmx</value>
<value name="UDPMulticastAddress" type="string">127.0.0.1</value>
</values>
END
