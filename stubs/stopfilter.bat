#!/bin/sh
# Stand-in for the driver package's stop script: records in filter.log that it stopped the filter.
cd "$(dirname "$0")" && echo "stopped the filter" >> filter.log
