#!/bin/sh
# Stand-in for the driver package's start script: where the real one installs the filter from
# BrinolorSafeMail.inf, this records the Extensions line it finds there in filter.log.
cd "$(dirname "$0")" && grep Extensions BrinolorSafeMail.inf >> filter.log
